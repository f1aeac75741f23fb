/*
 * Wraps zip creation and extraction so that failures come back as (false, message) instead of
 * exceptions.
 */
using Common.Common.Extensions;
using Common.Common.Generics;
using System;
using System.IO;
using System.IO.Compression;

namespace Common.Common.Helpers
{
    public class ZipHelper : Singleton<ZipHelper>
    {
        public (bool isSuccess, string msg) CreateZip(string sourceDir, string zipPath)
        {
            try
            {
                if (zipPath.IsExists())
                {
                    // An existing archive is deleted first, because `CreateFromDirectory` throws
                    // when the target file exists. If the delete fails, the create call fails too
                    // and its message is returned.
                    try { File.Delete(zipPath); } catch { }
                }
                ZipFile.CreateFromDirectory(sourceDir, zipPath);
                return (true, String.Empty);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        public (bool isSuccess, string msg) ExtractZip(string extractDir, string zipPath)
        {
            try
            {
                // Extraction fails with an error message, rather than overwriting, if an extracted
                // file already exists in `extractDir`.
                ZipFile.ExtractToDirectory(zipPath, extractDir);

                return (true, String.Empty);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
