using System;
using System.IO;
using System.Threading;
using Common.Common.Generics;
using VeldeNor.Common.Base;
using VeldeNor.Common.Enums;

namespace VeldeNor.Common.Helpers
{
    /// <summary>
    /// Writes CMTrace-format lines, one log file per log type, under &lt;InstallDir&gt;/Logs.
    /// </summary>
    public class LogHelper : Singleton<LogHelper>
    {
        private static readonly object _lockedObject = new object();

        public static string LogPath => "Logs".ToAttachPath(VeldeNorCommonConstants.InstallDir);

        /// <summary>
        /// Appends one line to &lt;LogPath&gt;/&lt;logType&gt;.log. A line marked isVerbose is written only when
        /// the settings' log type is Verbose. sender is the caller, for the caller's own use.
        /// </summary>
        public void ToCMLog(object sender, bool isVerbose, CMTraceLogTypeEnum logType, string message, string component, ClientSettings settings, LogSeverityEnum severity)
        {
            try
            {
                if (isVerbose && settings?.GeneralSettings.LogSettings.LogType != LogTypeEnum.Verbose)
                    return;
                var now = DateTime.Now;
                var line = $"<![LOG[{message}]LOG]!><time=\"{now:HH:mm:ss.fff}+000\" date=\"{now:MM-dd-yyyy}\" component=\"{component}\" context=\"\" type=\"{(int)severity}\" thread=\"{Thread.CurrentThread.ManagedThreadId}\" file=\"\">";
                lock (_lockedObject)
                {
                    Directory.CreateDirectory(LogPath);
                    // Shared for reading and writing, as a log viewer (CMTrace) reads it: under Mono a reader
                    // that holds the file open would otherwise make the line fail to be written.
                    using (var writer = new StreamWriter(new FileStream($"{logType}.log".ToAttachPath(LogPath), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
                        writer.WriteLine(line);
                }
            }
            catch
            {
                // Logging never stops the caller.
            }
        }
    }

    public enum CMTraceLogTypeEnum
    {
        Intune,
        Catalog,
        IntuneApplication,
        IntuneUpdate,
        Defender,
        Run,
        JalteNix
    }

    /// <summary>The values are CMTrace's line types.</summary>
    public enum LogSeverityEnum
    {
        Info = 1,
        Warning = 2,
        Error = 3
    }
}
