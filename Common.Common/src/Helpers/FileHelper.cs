/*
 * Provides file-system utilities: UTF-8 text reads and writes, recursive delete and copy, lazy
 * file enumeration, encoding detection, and two-byte header checks for installer files. Writes are
 * serialised process-wide through a static ReaderWriterLock; reads do not take it. Most methods
 * rethrow what they catch, while GetEncoding, CheckFileHeader and GetFiles swallow errors and
 * return a fallback value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Common.Common.Generics;
using Common.Common.Helpers;

namespace Common.Common.Helpers
{
    public class FileHelper : Singleton<FileHelper>
    {
        /// <summary>
        /// The lock is static, so it is shared by every instance. Only WriteToFile takes it, and
        /// only its writer side.
        /// </summary>
        private static readonly ReaderWriterLock locker = new ReaderWriterLock();

        public void WriteToFile(string file, string content)
        {
            try
            {
                // The directory is created outside the lock, before it is acquired.
                Path.GetDirectoryName(file).ToCreateDirectory();

                // The timeout of -1 waits indefinitely. The finally block checks IsWriterLockHeld
                // because an exception thrown before acquisition leaves no lock to release.
                locker.AcquireWriterLock(-1);
                // Encoding.UTF8 makes WriteAllText emit a byte-order mark at the start of the
                // file.
                File.WriteAllText(file, content, Encoding.UTF8);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (locker.IsWriterLockHeld)
                    locker.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// A missing file yields an empty string, the same result as an existing empty file.
        /// </summary>
        public string ReadAllText(string file)
        {
            var result = string.Empty;
            if (file.IsExists())
            {
                try
                {
                    result = File.ReadAllText(file, Encoding.UTF8);
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return result;
        }

        /// <summary>
        /// A missing file yields an empty list rather than an exception.
        /// </summary>
        public List<string> ReadAllLines(string file)
        {
            var result = new List<string>();
            if (file.IsExists())
            {
                try
                {
                    result = File.ReadAllLines(file, Encoding.UTF8).ToList();
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            return result;
        }

        /// <summary>
        /// Deletes depth-first. Files are first reset to Normal attributes so that read-only ones
        /// can be removed, then subfolders recurse, and the emptied folder itself is deleted last.
        /// </summary>
        public void DeleteDirectory(string directory)
        {
            if (!Directory.Exists(directory))
                return;

            try
            {
                var files = Directory.GetFiles(directory, "*.*");
                var directories = Directory.GetDirectories(directory);

                foreach (var file in files)
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }

                foreach (var dir in directories)
                {
                    DeleteDirectory(dir);
                }

                // The non-recursive delete throws if anything is still left in the folder, for
                // example a file that could not be removed.
                Directory.Delete(directory, false);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public void DeleteFile(string file)
        {
            if (!file.IsExists())
                return;
            try
            {
                File.Delete(file);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns the last path segment, so "C:\a\b" gives "b". DirectoryInfo does not require the
        /// folder to exist.
        /// </summary>
        public string GetDirectoryName(string directory)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directory);
            return directoryInfo.Name;
        }

        /// <summary>
        /// Reads the whole file through a strict UTF-8 decoder with byte-order-mark detection. If
        /// every byte decodes, the detected encoding's BodyName is returned upper-cased, e.g.
        /// "UTF-8". An invalid UTF-8 sequence throws and yields "ANSI". A failure to open the file
        /// yields "???".
        /// </summary>
        public string GetEncoding(string filename)
        {
            try
            {
                var fs = File.OpenRead(filename);
                var encUtf8Strict = Encoding.GetEncoding("utf-8", new EncoderExceptionFallback(), new DecoderExceptionFallback());
                // Because leaveOpen is true, the reader does not own fs, so the finally block
                // closes the stream explicitly.
                using (var reader = new StreamReader(fs, encUtf8Strict, true, 1024, true))
                {
                    string encoding;
                    try
                    {
                        while (!reader.EndOfStream) reader.ReadLine();
                        encoding = reader.CurrentEncoding.BodyName;
                    }
                    catch (Exception)
                    {
                        encoding = "ANSI";
                    }
                    finally
                    {
                        fs.Seek(0, SeekOrigin.Begin);
                        reader.Close();
                        fs.Close();
                    }

                    return encoding.ToUpperEng();
                }
            }
            catch
            {
                return "???";
            }
        }

        /// <summary>
        /// Compares the first two bytes with header. A file shorter than two bytes leaves zeros in
        /// the buffer, and any I/O failure returns false.
        /// </summary>
        bool CheckFileHeader(string file, byte[] header)
        {
            try
            {
                byte[] buff = new byte[2];

                using (FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    fileStream.Read(buff, 0, 2);
                    fileStream.Close();
                }

                return buff.SequenceEqual(header);
            }
            catch (Exception)
            {
            }

            return false;
        }

        public bool IsExeFile(string file)
        {
            // The file must begin with the MZ executable header and also carry the .exe extension;
            // content alone is not enough.
            return CheckFileHeader(file, new byte[] {0x4D, 0x5A}) && file.GetExtension().ToLowerEng() == ".exe";
        }

        public bool IsMsiFile(string file)
        {
            // Either of the two headers is accepted, combined with the .msi extension.
            return (CheckFileHeader(file, new byte[] {0x4D, 0x5A}) || CheckFileHeader(file, new byte[] {0xD0, 0xCF}))
                   && file.GetExtension().ToLowerEng() == ".msi";
        }

        public bool IsMspFile(string file)
        {
            return (CheckFileHeader(file, new byte[] {0x4D, 0x5A}) || CheckFileHeader(file, new byte[] {0xD0, 0xCF}))
                   && file.GetExtension().ToLowerEng() == ".msp";
        }

        /// <summary>
        /// The target is created even when the source does not exist, so a missing source gives an
        /// empty target. Existing files are overwritten. With useRecursive, each subfolder is
        /// copied into a target subfolder of the same name.
        /// </summary>
        public void CopyDir(string sourceDir, string targetDir, bool useRecursive)
        {
            try
            {
                Directory.CreateDirectory(targetDir);

                if (Directory.Exists(sourceDir))
                {
                    foreach (string file in Directory.GetFiles(sourceDir))
                    {
                        string dest = Path.Combine(targetDir, Path.GetFileName(file));
                        File.Copy(file, dest, true);
                    }

                    if (useRecursive)
                    {
                        foreach (string folder in Directory.GetDirectories(sourceDir))
                        {
                            string dest = Path.Combine(targetDir, Path.GetFileName(folder));
                            CopyDir(folder, dest, useRecursive);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// This is an iterator, so nothing runs until it is enumerated. The stack makes the walk
        /// depth-first, popping the last subfolder pushed first.
        /// </summary>
        public IEnumerable<string> GetFiles(string searchPath, string searchPattern, bool isSubFolderSearch)
        {
            Stack<string> pending = new Stack<string>();
            pending.Push(searchPath);
            while (pending.Count != 0)
            {
                var path = pending.Pop();
                string[] next = null;
                try
                {
                    // A folder whose listing throws, such as on access denial, yields no files and
                    // is skipped, and enumeration continues.
                    next = Directory.GetFiles(path, searchPattern);
                }
                catch { }
                if (next != null && next.Length != 0)
                    foreach (var file in next)
                    {
                        yield return file;
                    }

                // Subfolders are queued only when isSubFolderSearch is set; otherwise only
                // searchPath itself is searched.
                if (isSubFolderSearch)
                {
                    try
                    {
                        next = Directory.GetDirectories(path);
                        foreach (var subdir in next) pending.Push(subdir);
                    }
                    catch { }
                }
            }
        }
    }
}
