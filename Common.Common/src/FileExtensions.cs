/*
 * Static extension helpers for file paths, file checksums, GUID parsing, directory creation, and
 * conversions between images, byte arrays and Base64 text. Each method works on its own and shares
 * no state with the others. Most of them turn a null or empty input, or a caught exception, into
 * an empty string, null, false or a default. The image methods rely on System.Drawing, and
 * GetFileName relies on System.Web for URL decoding.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;

public static class FileExtensions
{
    #region ToSHA256CheckSum(this string fileName) 檢查檔案
    /// <summary>
    /// 檢查檔案
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static string ToSHA256CheckSum(this string fileName)
    {
        // Any failure, such as a missing file, a locked file or a bad path, is caught and returns
        // an empty string, so callers cannot tell an error from a real result.
        try
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                // FileShare.Read lets other readers keep the file open while it is hashed, and
                // SequentialScan suits the single forward read that ComputeHash makes.
                using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, FileOptions.SequentialScan))
                {
                    var value = string.Empty;
                    // Each of the 32 hash bytes becomes two lowercase hex digits, so a successful
                    // result is always 64 characters long.
                    foreach (byte b in sha256.ComputeHash(fileStream))
                    { value += b.ToString("x2"); }
                    fileStream.Close();

                    return value;
                }
            }
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 傳回 SHA1 編碼字串
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static string ToSHA1CheckSum(this string fileName)
    {
        try
        {
            using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
            {
                using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, FileOptions.SequentialScan))
                {
                    // Unlike the SHA256 method, this result is Base64 rather than hex, so the
                    // 20-byte digest comes out as 28 characters ending in one '='.
                    string value = Convert.ToBase64String(sha1.ComputeHash(fileStream));

                    fileStream.Close();

                    return value;
                }
            }
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
    #endregion ToSHA256CheckSum(this string fileName) 檢查檔案

    #region ToGuid(this string guid) 轉換為 Guid 型別
    /// <summary>
    /// 轉換為 Guid 型別
    /// </summary>
    /// <param name="guid"></param>
    /// <returns></returns>
    public static Guid? ToGuid(this string guid)
    {
        try
        {
            Guid result;
            // TryParse returns false for null, empty or malformed text instead of throwing, so
            // each of those inputs gives null.
            if (Guid.TryParse(guid, out result))
            { return result; }
            else
            { return null; }
        }
        catch { return null; }
    }

    /// <summary>
    /// 轉換為 Guid 型別
    /// </summary>
    /// <param name="guid"></param>
    /// <returns></returns>
    public static Guid? ToGuid(this object guid)
    {
        try
        {
            Guid result;
            // Convert.ToString turns a null object into an empty string, which fails to parse and
            // gives null. Any other object is parsed through its string form.
            if (Guid.TryParse(Convert.ToString(guid), out result))
            { return result; }
            else
            { return null; }
        }
        catch { return null; }
    }
    #endregion ToGuid(this string guid) 轉換為 Guid 型別

    #region IsExists(this string fileName) 檔案是否存在
    /// <summary>
    /// 檔案是否存在
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static bool IsExists(this string fileName)
    {
        // File.Exists is false for a directory path, so use IsDirectoryExists for folders.
        return fileName.IsNullOrEmpty() ? false : File.Exists(fileName);
    }

    /// <summary>
    /// 目錄是否存在
    /// </summary>
    /// <param name="directoryName"></param>
    /// <returns></returns>
    public static bool IsDirectoryExists(this string directoryName)
    {
        return directoryName.IsNullOrEmpty() ? false : Directory.Exists(directoryName);
    }

    #endregion IsExists(this string fileName) 檔案是否存在

    #region ToFixFileName(this string str) 轉換安全檔名
    /// <summary>
    /// 轉換安全檔名
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static string ToFixFileName(this string str)
    {
        if (str.IsNullOrEmpty())
        {
            return string.Empty;
        }

        string result = string.Empty;
        StringBuilder resultBuilder = new StringBuilder();
        string fileName = str.ToUpperEng().ToLowerEng().Replace(" ", "-").TrimInLine();

        for (int i = 0; i < fileName.Length; i++)
        {
            var item = fileName[i];
            // Only ASCII letters and digits are kept; any other character, including accented
            // letters and dots, becomes '-'.
            if ((item >= 'A' && item <= 'Z') || (item >= 'a' && item <= 'z') || (item >= '0' && item <= '9'))
            {
                resultBuilder.Append(item);
            }
            else
            {
                resultBuilder.Append("-");
            }
        }

        result = resultBuilder.ToString();

        // A single Replace pass turns "---" into "--", so the loop repeats until no pair is left.
        // For example, "my-file-(1).txt" becomes "my-file--1--txt" after the character loop and
        // then "my-file-1-txt" here.
        while (!(result.IndexOf("--") == -1))
        {
            result = result.Replace("--", "-");
        }

        // Lengths of 248 or more are cut to 248. Leading and trailing hyphens are not removed.
        if (result.Length >= 248)
        {
            result = result.Left(248);
        }

        result = result.Trim();

        if (result.IsNullOrEmpty())
        {
            // When the built string ends up empty, this fixed name is returned, so the method
            // never returns an empty string for non-empty input.
            result = "defaultname";
        }

        return result;
    }
    #endregion ToFixFileName(this string str) 轉換安全檔名

    #region  GetFileName(this string fileName) 取得檔名
    /// <summary>
    /// 取得檔名
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static string GetFileNameWithoutExtension(this string fileName)
    {
        return fileName.IsNullOrEmpty() ? string.Empty : Path.GetFileNameWithoutExtension(fileName);
    }

    /// <summary>
    /// 取得副檔名
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static string GetExtension(this string fileName)
    {
        return fileName.IsNullOrEmpty() ? string.Empty : Path.GetExtension(fileName);
    }

    /// <summary>
    /// 取得檔名
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static string GetFileName(this string fileName)
    {
        if (fileName.IsNullOrEmpty())
        {
            return string.Empty;
        }

        // The text is URL-decoded first, so "%2F" becomes a slash and "+" becomes a space before
        // the last segment is taken. For example, "docs%2Fa+b.txt" becomes "docs/a b.txt" and
        // gives "a b.txt".
        fileName = System.Web.HttpUtility.UrlDecode(fileName, System.Text.Encoding.UTF8);

        return System.IO.Path.GetFileName(fileName);
    }
    #endregion GetFileName(this string fileName) 取得檔名

    #region 建立 ToCreateDirectory(this string filename)
    public static void ToCreateDirectory(this string filename)
    {
        if (filename.IsNullOrEmpty())
        {
            return;
        }

        // The trailing backslash makes GetDirectoryName return the whole argument as the folder.
        // For example, "C:\data\logs" gives "C:\data\logs", so the last segment is created as a
        // directory even when it looks like a file name.
        var str = Path.GetDirectoryName(filename.TrimEnd('\\') + "\\");

        if (!Directory.Exists(str))
        {
            // Failures to create the directory are swallowed, so callers must check for the
            // directory themselves if they need it.
            try
            {
                Directory.CreateDirectory(str);
            }
            catch
            {
            }
        }
    }
    #endregion 建立 ToCreateDirectory(this string filename)

    /// <summary>
    /// 將檔名附屬在某目錄後
    /// </summary>
    /// <param name="file"></param>
    /// <param name="toAttachPath"></param>
    /// <returns></returns>
    public static string ToAttachPath(this string file, string toAttachPath)
    {
        if (file.IsNullOrEmpty())
        {
            return toAttachPath;
        }

        // Leading backslashes are stripped because Path.Combine returns a rooted second argument
        // on its own and drops the base. For example, "\img\a.png" with "C:\site" gives
        // "C:\site\img\a.png".
        return Path.Combine(toAttachPath, file.TrimStart('\\').Trim());
    }

    /// <summary>
    /// 將檔名附屬在某網址後
    /// </summary>
    /// <param name="file"></param>
    /// <param name="toAttachURL"></param>
    /// <returns></returns>
    public static string ToAttachURL(this string file, string toAttachURL)
    {
        if (file.IsNullOrEmpty())
        {
            return toAttachURL;
        }

        // Trimming both sides leaves exactly one slash at the join. For example, "/a.png" with
        // "files/" gives "files/a.png".
        return toAttachURL.TrimEnd('/') + "/" + file.TrimStart('/').Trim();
    }

    #region ToFileToByteArray(this string fileName)
    /// <summary>
    /// 轉換為 Byte[]
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static byte[] ToFileToByteArray(this string fileName)
    {
        // A missing file returns null, while errors after this check, such as access denied,
        // propagate to the caller.
        if (File.Exists(fileName))
        {
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 4096, FileOptions.SequentialScan);
            BinaryReader binaryReader = new BinaryReader(fs);
            // The whole file is read in one call, sized from the stream length.
            byte[] bytes = binaryReader.ReadBytes((int)fs.Length);

            binaryReader.Close();
            fs.Close();

            return bytes;
        }
        return null;
    }
    #endregion

    #region Image型別處裡

    #region ToByteArrayToImage(this byte[] arr)
    /// <summary>
    /// 將 Byte[] 轉換為 Image
    /// </summary>
    /// <param name="arr"></param>
    /// <returns></returns>
    public static System.Drawing.Image ToByteArrayToImage(this byte[] arr)
    {
        try
        {
            if (arr != null)
            {
                // The MemoryStream is not disposed because the image keeps reading from it.
                // Invalid image bytes throw inside FromStream and are turned into null by the
                // catch.
                return System.Drawing.Image.FromStream(new MemoryStream(arr));
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 將 Base64 轉換為 Image
    /// </summary>
    /// <param name="base64String"></param>
    /// <returns></returns>
    public static System.Drawing.Image ToBase64ToImage(this string base64String)
    {
        byte[] imageBytes = Convert.FromBase64String(base64String);
        // The stream is left open, as in the byte overload, because the image reads from it for as
        // long as the image lives. Unlike that overload, invalid Base64 text or image data throws
        // here rather than returning null.
        return System.Drawing.Image.FromStream(new MemoryStream(imageBytes, 0, imageBytes.Length), true);
    }
    #endregion ToByteArrayToImage(this byte[] arr)

    #region ToImageToByteArray(this Image image)
    /// <summary>
    /// 將 image 轉換為 Byte[]
    /// </summary>
    /// <param name="image"></param>
    /// <returns></returns>
    public static byte[] ToImageToByteArray(this System.Drawing.Image image)
    {
        try
        {
            using (var ms = new MemoryStream())
            {
                // RawFormat re-encodes the image in the format it was decoded from. Any save
                // failure returns null instead of throwing.
                image.Save(ms, image.RawFormat);
                return ms.ToArray();
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 依指定格式將 image 轉換為 Byte[]
    /// </summary>
    /// <param name="image"></param>
    /// <param name="imageFormat"></param>
    /// <returns></returns>
    public static byte[] ToImageToByteArray(this System.Drawing.Image image, System.Drawing.Imaging.ImageFormat imageFormat)
    {
        try
        {
            using (var ms = new MemoryStream())
            {
                // The caller chooses the encoding here, for example ImageFormat.Png, regardless of
                // the format the image was loaded from.
                image.Save(ms, imageFormat);
                return ms.ToArray();
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    #endregion ToImageToByteArray(this Image image)

    #endregion Image型別處裡    
}
