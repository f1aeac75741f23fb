/*
 * Extension helpers that move bits between pixel colours, binary strings and bytes. Each channel
 * is written as an 8-character binary string, and its low bits are either read out or cleared.
 */
using Common.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;

namespace Common.Common.Helpers
{
    public static class LogoExtensions
    {
        /// <summary>
        /// Keeps only the lowest rightBlankSize bits of each channel. With size 1 and R=179
        /// ("10110011"), G=4 and B=1, the result is "1"+"0"+"1" = "101".
        /// </summary>
        public static string ToGetBin(this Color c, int rightBlankSize)
        {
            string red = StringExtensions.Right(Convert.ToString(c.R, 2).PadLeft(8, '0'), rightBlankSize);
            string green = StringExtensions.Right(Convert.ToString(c.G, 2).PadLeft(8, '0'), rightBlankSize);
            string blue = StringExtensions.Right(Convert.ToString(c.B, 2).PadLeft(8, '0'), rightBlankSize);

            return red + green + blue;
        }

        public static string ToGetStringFromBinaryString(this string binary)
        {
            if (StringExtensions.IsNullOrEmpty(binary))
                return string.Empty;

            var bytes = new List<byte>();
            // Reads 8 characters at a time. The input length must be a multiple of 8, or Substring
            // throws on the last short block.
            for (int i = 0; i < binary.Length; i += 8)
            {
                string block = binary.Substring(i, 8);
                bytes.Add(Convert.ToByte(block, 2));
            }

            // ASCII decoding turns any byte above 127 into '?'.
            return Encoding.ASCII.GetString(bytes.ToArray());
        }

        public static string ToGetSignatureBin(this string s)
        {
            byte[] bytes = ConversionExtensions.ToByteArray(s);
            // Each byte becomes exactly 8 binary digits, so the output length is 8 times the byte
            // count.
            return string.Join("", bytes.Select(x => Convert.ToString(x, 2).PadLeft(8, '0')));
        }

        /// <summary>
        /// Clears the low rightBlankSize bits of each channel. With size 1, R=179 ("10110011")
        /// becomes "1011001"+"0" = 178. Alpha is not carried over, so the result is opaque.
        /// </summary>
        public static Color ToGetColor(this Color c, int rightBlankSize)
        {
            string red = StringExtensions.Left(Convert.ToString(c.R, 2).PadLeft(8, '0'), 8 - rightBlankSize).PadRight(8, '0');
            string green = StringExtensions.Left(Convert.ToString(c.G, 2).PadLeft(8, '0'), 8 - rightBlankSize).PadRight(8, '0');
            string blue = StringExtensions.Left(Convert.ToString(c.B, 2).PadLeft(8, '0'), 8 - rightBlankSize).PadRight(8, '0');

            return Color.FromArgb(Convert.ToInt32(red, 2), Convert.ToInt32(green, 2), Convert.ToInt32(blue, 2));
        }

        public static string ToGetBin(this int i, int rightBlankSize)
        {
            // Values above 255 give more than 8 digits, so Left keeps the highest bits instead of
            // clearing the low ones.
            return StringExtensions.Left(Convert.ToString(i, 2).PadLeft(8, '0'), 8 - rightBlankSize).PadRight(8, '0');
        }

        public static string ToGetBin(this byte i, int rightBlankSize)
        {
            return StringExtensions.Left(Convert.ToString(i, 2).PadLeft(8, '0'), 8 - rightBlankSize).PadRight(8, '0');
        }

        public static byte ToByteFromBin(this string s)
        {
            // Throws on strings longer than 8 digits or on characters other than 0 and 1.
            return Convert.ToByte(s, 2);
        }
    }
}
