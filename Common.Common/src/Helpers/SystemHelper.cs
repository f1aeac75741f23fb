using Common.Common.Extensions;
using Common.Common.Generics;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Common.Common.Helpers
{
    public class SystemHelper : Singleton<SystemHelper>
    {
        /// <summary>
        /// [2022.07.19][Dos명령 실행하는 함수 추가]
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public (bool isPassed, int exitCode, string errorMessage) RunDosCommand(string cmd)
        {
            try
            {
                // Verb is ignored when UseShellExecute is false, so the command runs with the
                // caller's rights.
                var processStartInfo = new ProcessStartInfo("cmd", $"/c {cmd}")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Verb = "runas"

                };

                using var process = new Process
                {
                    StartInfo = processStartInfo
                };

                process.Start();
                // Output is read to the end before waiting for the process to finish, which
                // avoids a full-pipe deadlock; ExitCode needs the process to have exited.
                string message = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                // The captured output is not returned; the message is empty on success.
                return (true, process.ExitCode, "");
            }
            catch (Exception ex)
            {
                return (false, 0, ex.Message);
            }
        }

        /// <summary>
        /// Runs the program in the working directory and waits for it: whether it ran, its exit
        /// code and its output, or the error that stopped it.
        /// </summary>
        public (bool isSucceed, int exitCode, string message) ProcessFile(string workingDirectory, string fileName, string arguments)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
                {
                    WorkingDirectory = workingDirectory,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                string message = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (true, process.ExitCode, message);
            }
            catch (Exception ex)
            {
                return (false, -1, ex.Message);
            }
        }

        /// <summary>
        /// drive letter does not distinguish case. (C, c) (D, d) abc 
        /// </summary>
        /// <param name="driveLetter"></param>
        /// <returns></returns>
        public long GetTotalFreeSpace(string driveLetter)
        {
            try
            {
                if (driveLetter.IsNullOrEmpty()) return -1;
                // Accepts "C", "C:" or "C:\" by stripping ":\" and re-adding it to match
                // DriveInfo.Name.
                driveLetter = $@"{driveLetter.CropEnd(@":\")}:\";//drive name must "X:\" 

                foreach (var item in DriveInfo.GetDrives())
                {
                    if (item.IsReady && item.Name.ToLowerEng() == driveLetter.ToLowerEng())
                        return item.TotalFreeSpace;
                }

                // -1 means the drive is unknown or not ready, and it is also returned on any
                // error.
                return -1;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        public long GetTotalSize(string driveLetter)
        {
            try
            {
                if (driveLetter.IsNullOrEmpty()) return -1;
                driveLetter = $@"{driveLetter.CropEnd(@":\")}:\";//drive name must "X:\" 

                foreach (var item in DriveInfo.GetDrives())
                {
                    if (item.IsReady && item.Name.ToLowerEng() == driveLetter.ToLowerEng())
                        return item.TotalSize;
                }

                return -1;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        /// <summary>
        /// Sums file sizes recursively; any error anywhere, such as access denied, makes the whole
        /// result -1.
        /// </summary>
        public long GetDirectorySize(DirectoryInfo d)
        {
            try
            {
                long r = 0;
                foreach (FileInfo f in d.GetFiles())
                {
                    r += f.Length;
                }
                foreach (DirectoryInfo dd in d.GetDirectories())
                {
                    var size = GetDirectorySize(dd);
                    if (size == -1)
                        return -1;
                    r += size;
                }

                return r;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        public void Run(string file)
        {
            try
            {
                // Opens the file through the shell with its associated program; failures are shown
                // to the user, not thrown.
                Process.Start(file);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
