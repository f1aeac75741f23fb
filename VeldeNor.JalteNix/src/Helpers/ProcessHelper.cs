/*
 * Detects and resolves clashes between an install job and processes that are already running.
 * CheckProcess takes one process snapshot and compares its names with AppInfoItem.ProcessNameList
 * through ToLowerEng on both sides. On a hit it either kills every matching process or starts the
 * UI tool from CoreConstant with the item serialized to JSON, then waits for that tool's exit
 * code. E2PUIKill ends running copies of the UI tool by name.
 */
using Common.Common.Extensions;
using Common.Common.Generics;
using VeldeNor.Common.Helpers;
using VeldeNor.JalteNix.Core.Constants;
using VeldeNor.JalteNix.Core.Enums;
using VeldeNor.JalteNix.Core.Items;
using Common.Common.Helpers;
using System;
using System.Diagnostics;
using System.Linq;

namespace VeldeNor.JalteNix.Core.Helpers
{
    public class ProcessHelper : Singleton<ProcessHelper>
    {
        public bool CheckProcess(AppInfoItem appInfoItem)
        {
            // True is returned when the item or its list is null or empty, when no listed process
            // is running, after the Kill case, and for any other ProcessConflictProcessType; only
            // the Confirm case can return false.
            if (appInfoItem != null && appInfoItem.ProcessNameList != null && appInfoItem.ProcessNameList.Any())
            {
               
                var processes = Process.GetProcesses();
                if (appInfoItem.ProcessNameList.Any(y => processes.Any(x => NameOf(x).ToLowerEng() == y.ToLowerEng())))
                {
                    switch (appInfoItem.ProcessConflictProcessType)
                    {
                        case ProcessConflictProcessTypeEnum.Kill:
                            // Every process in the same snapshot whose name is listed is killed,
                            // not just the first one found.
                            foreach (var process in processes)
                            {
                                if (appInfoItem.ProcessNameList.Any(y => y.ToLowerEng() == NameOf(process).ToLowerEng()))
                                {
                                    process.Kill();
                                }
                            }
                            break;
                        case ProcessConflictProcessTypeEnum.Confirm:
                            // The argument line is the ProcessKillConfirm number followed by the
                            // JSON in double quotes; the JSON's inner quotes are backslash-escaped
                            // so that the whole object reaches the UI tool as one argument.
                            using (var proc = new Process
                            {
                                StartInfo = new ProcessStartInfo
                                {
                                    FileName = CoreConstant.UIToolName,
                                    Arguments = string.Format("{0} \"{1}\"", Convert.ToInt32(UIConfirmTypeEnum.ProcessKillConfirm), Singleton<JsonHelper>.Instance.SerializeObject(appInfoItem).Replace("\"", "\\\"")),
                                }
                            })
                            {
                                proc.Start();
                                // Blocks the caller until the UI tool closes, so the run cannot go
                                // on before its answer is known.
                                proc.WaitForExit();
                                // Only exit code 200 from the UI tool gives true; any other code
                                // returns false.
                                return proc.ExitCode == 200;
                            }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The process's name, or null when it has ended since it was listed: Mono reads the name only
        /// when it is asked for.
        /// </summary>
        private static string NameOf(Process process)
        {
            try
            {
                return process.ProcessName;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        //VeldeNor.E2PUI.exe process öldürülmeli
        public void E2PUIKill()
        {
            // Compared without extension, because Process.ProcessName reports the executable's
            // name without ".exe".
            foreach (var process in Process.GetProcesses())
            {
                if (process.ProcessName.ToLowerEng() == CoreConstant.UIToolNameWithoutExtention.ToLowerEng())
                {
                    process.Kill();
                }
            }
        }
    }
}
