using System;
using System.IO;

namespace VeldeNor.JalteNix
{
    /// <summary>
    /// What the runner is asked to do: the run type, and the app's JSON config (an AppInfoItem).
    /// </summary>
    public class RunnerItem
    {
        public string ConfigFilePath { get; set; }
        public RunTypeEnum RunType { get; set; }

        public bool IsValid()
        {
            return Enum.IsDefined(typeof(RunTypeEnum), RunType) && File.Exists(ConfigFilePath);
        }
    }
}
