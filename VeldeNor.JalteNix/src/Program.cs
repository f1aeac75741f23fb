using System;

namespace VeldeNor.JalteNix
{
    internal static class Program
    {
        /// <summary>
        /// VeldeNor.JalteNix.exe &lt;Install|Reinstall|Uninstall&gt; &lt;config file&gt;; the exit code is the run's.
        /// </summary>
        private static int Main(string[] args)
        {
            var runnerItem = new RunnerItem
            {
                RunType = args.Length > 0 && Enum.TryParse(args[0], true, out RunTypeEnum runType) ? runType : (RunTypeEnum)(-1),
                ConfigFilePath = args.Length > 1 ? args[1] : null
            };
            return new RunnerToolBusiness().RunCommand(runnerItem);
        }
    }
}
