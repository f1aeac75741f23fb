using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Common.Common.Generics;
using Common.Common.Helpers;

/// <summary>
/// String helpers shared by every part. The "Eng" variants use the invariant culture, so the
/// Turkish dotless i and similar culture rules never change a comparison.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// The default secret of CryptoHelper.DecryptStringAES and ToDecrypt.
    /// </summary>
    public static string CompanyKey = "<company-key-placeholder>";

    public static bool IsNullOrEmpty(this string str)
    {
        return string.IsNullOrEmpty(str);
    }

    public static bool IsNotNullOrEmpty(this string str)
    {
        return !string.IsNullOrEmpty(str);
    }

    public static string ToLowerEng(this string str)
    {
        return (str ?? string.Empty).ToLower(CultureInfo.InvariantCulture);
    }

    public static string ToUpperEng(this string str)
    {
        return (str ?? string.Empty).ToUpper(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Folds every run of white space, line breaks included, into one space and trims the ends.
    /// </summary>
    public static string TrimInLine(this string str)
    {
        return str.IsNullOrEmpty() ? string.Empty : Regex.Replace(str, @"\s+", " ").Trim();
    }

    public static string Left(this string str, int length)
    {
        return str.IsNullOrEmpty() || str.Length <= length ? str : str.Substring(0, Math.Max(0, length));
    }

    public static string Right(this string str, int length)
    {
        return str.IsNullOrEmpty() || str.Length <= length ? str : str.Substring(str.Length - Math.Max(0, length));
    }

    /// <summary>
    /// Removes the characters of value from the start, as many as stand there.
    /// </summary>
    public static string CropStart(this string str, string value)
    {
        return str.IsNullOrEmpty() || value.IsNullOrEmpty() ? str : str.TrimStart(value.ToCharArray());
    }

    /// <summary>
    /// Removes the characters of value from the end, as many as stand there: "C:\" and "C:" both
    /// give "C" for ":\".
    /// </summary>
    public static string CropEnd(this string str, string value)
    {
        return str.IsNullOrEmpty() || value.IsNullOrEmpty() ? str : str.TrimEnd(value.ToCharArray());
    }

    /// <summary>
    /// The part before (isLeft) or after the separator, at its first or, with isLastIndex, its
    /// last place. Without the separator the string is returned whole.
    /// </summary>
    public static string LeftOrRight(this string str, char separator, bool isLeft, bool isLastIndex)
    {
        if (str.IsNullOrEmpty())
            return str;
        var index = isLastIndex ? str.LastIndexOf(separator) : str.IndexOf(separator);
        if (index < 0)
            return str;
        return isLeft ? str.Substring(0, index) : str.Substring(index + 1);
    }

    public static string ToNullShow(this string str)
    {
        return str ?? string.Empty;
    }

    public static string[] TrimArray(this string[] arr)
    {
        return arr?.Select(x => x?.Trim()).ToArray();
    }

    /// <summary>
    /// Decrypts a value stored with CryptoHelper.EncryptStringAES and CompanyKey; text that is
    /// not such a value gives null.
    /// </summary>
    public static string ToDecrypt(this string str)
    {
        try
        {
            return Singleton<CryptoHelper>.Instance.DecryptStringAES(str, CompanyKey);
        }
        catch
        {
            return null;
        }
    }
}
