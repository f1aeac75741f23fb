/*
 * Converts strings to ASCII bytes.
 */
using System.Text;

namespace Common.Common.Extensions
{
    public static class ConversionExtensions
    {
        public static byte[] ToByteArray(this string str)
        {
            // Null yields an empty array; each non-ASCII character becomes '?'.
            return Encoding.ASCII.GetBytes(str ?? string.Empty);
        }
    }
}
