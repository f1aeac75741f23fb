using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Common.Common.Generics;
using VeldeNor.Common.Helpers;

namespace VeldeNor.Client.SelfUpdate.Base
{
    public class SelfUpdateBusiness
    {
        private readonly SelfUpdateSettings settings;

        public SelfUpdateBusiness(SelfUpdateSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Whether another process of this program is running. Under Mono another program's process
        /// is named after the runtime (mono-sgen), so there its command line tells which program it runs.
        /// </summary>
        public bool IsRunning()
        {
            var current = Process.GetCurrentProcess();
            var program = Path.GetFileName(Assembly.GetEntryAssembly().Location);
            return Process.GetProcessesByName(current.ProcessName).Any(x => x.Id != current.Id)
                || Process.GetProcessesByName("mono-sgen").Any(x => x.Id != current.Id && RunsProgram(x.Id, program));
        }

        private static bool RunsProgram(int processId, string program)
        {
            try
            {
                return File.ReadAllText($"/proc/{processId}/cmdline").Split('\0').Any(x => Path.GetFileName(x) == program);
            }
            catch (IOException)
            {
                // The process has ended meanwhile.
                return false;
            }
        }

        /// <summary>
        /// The service's controller, with its status refreshed when isRefresh is set, or null when
        /// there is no such service or no service manager to ask.
        /// </summary>
        public ServiceController GetServiceByName(string serviceName, bool isRefresh)
        {
            try
            {
                var service = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == serviceName);
                if (isRefresh)
                    service?.Refresh();
                return service;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Starts the downloaded setup silently.
        /// </summary>
        public void Install(string setupFile)
        {
            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Run, "Setup is starting " + setupFile, "SelfUpdate", null, LogSeverityEnum.Info);
            Process.Start(new ProcessStartInfo(setupFile, "/quiet") { UseShellExecute = false });
        }
    }
}
