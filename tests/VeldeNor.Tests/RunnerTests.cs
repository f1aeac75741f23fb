/*
 * Tests the JalteNix runner by serializing an AppInfoItem to app.json in the runner work folder.
 * The config is run either in this process through RunnerToolBusiness.RunCommand or in a new Mono
 * process through VeldeNor.JalteNix.exe. The constructor resets the settings, copies the setup
 * into the work folder and runs its /uninstall, so each test starts without the install marker.
 * Results are read from exit codes, the setup's ".installed" marker and the Image File Execution
 * Options debugger value. The MSIEXEC_LOG file and the JalteNix log are read too. E2PUI dialogs
 * are answered by pressing Enter through xdotool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Common.Common.Generics;
using Common.Common.Helpers;
using Microsoft.Win32;
using VeldeNor.Common.Helpers;
using VeldeNor.JalteNix;
using VeldeNor.JalteNix.Core.Enums;
using VeldeNor.JalteNix.Core.Helpers;
using VeldeNor.JalteNix.Core.Items;
using Xunit;

namespace VeldeNor.Tests
{
    /// <summary>
    /// The JalteNix runner through RunCommand with a RunnerItem as its start builds it, and E2PUI under Xvfb.
    /// </summary>
    [Collection("Programs")]
    public class RunnerTests
    {
        /// <summary>
        /// Registry key under HKLM holding uninstall entries; one test adds and then deletes its
        /// own MSI-style entry here.
        /// </summary>
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Name put in ProcessNameList. The debugger value is looked up under this name plus
        /// ".exe", and StartNamedProcess starts a sleep copy under it.
        /// </summary>
        private const string AppProcess = "vnsampleapp";
        private static readonly string Work = Path.Combine(TestEnvironment.InstallDir, "runner");
        private static readonly string Setup = Path.Combine(Work, "VeldeNorSetup.exe");
        private static readonly string Marker = Setup + ".installed";

        public RunnerTests()
        {
            // Deletes the Settings, Logs and Download folders, so log assertions only see lines
            // from this test.
            TestEnvironment.ResetSettings();
            Directory.CreateDirectory(Work);
            // Overwrite is true because xUnit builds a new instance for each test and the copy is
            // already there.
            File.Copy(Path.Combine(TestEnvironment.InstallDir, "VeldeNorSetup.exe"), Setup, true);
            // Waiting for the /uninstall to finish removes any marker left by an earlier test
            // before this test starts.
            TestEnvironment.Start("mono", $"\"{Setup}\" /uninstall").WaitForExit();
        }

        /// <summary>
        /// The SQL patterns use % and _ as wildcards; for example, "VeldeNor Test M_i" matches the
        /// display name "VeldeNor Test Msi". FileType "1" runs FileName with ISIP, and the tests
        /// pair FileType "2" with an .msi path.
        /// </summary>
        private static AppInfoItem App(string fileType = "1", string fileName = null, string isip = "/quiet", ProcessConflictProcessTypeEnum conflict = ProcessConflictProcessTypeEnum.Kill)
        {
            return new AppInfoItem
            {
                SQLDisplayNameInclude = "VeldeNor Stand-in%",
                SQLVersionInclude = "1._.%",
                FileName = fileName ?? Setup,
                FileType = fileType,
                ISIP = isip,
                USIP = "/uninstall",
                ProcessNameList = new List<string> { AppProcess },
                ProcessConflictProcessType = conflict,
                ProcessConflictContent = "Close the sample app?"
            };
        }

        private static string WriteConfig(AppInfoItem app)
        {
            var config = Path.Combine(Work, "app.json");
            // A null item writes an empty config, which RunCommand answers with -1.
            File.WriteAllText(config, app == null ? "" : Singleton<JsonHelper>.Instance.SerializeObject(app));
            return config;
        }

        /// <summary>RunCommand in this process, with the RunnerItem the start builds.</summary>
        private static int Run(RunTypeEnum runType, AppInfoItem app)
        {
            // The result is RunCommand's return value, used as the run's exit code.
            return new RunnerToolBusiness().RunCommand(new RunnerItem { RunType = runType, ConfigFilePath = WriteConfig(app) });
        }

        /// <summary>
        /// The runner's start in a process of its own: Mono's registry holds what a process has read, so
        /// only a new process sees the entries that another process (a setup) wrote or removed.
        /// </summary>
        private static int RunStart(string runType, AppInfoItem app)
        {
            // The relative exe name resolves because Start sets the working directory to
            // InstallDir.
            var start = TestEnvironment.Start("mono", $"VeldeNor.JalteNix.exe {runType} \"{WriteConfig(app)}\"");
            start.WaitForExit();
            return start.ExitCode;
        }

        private static object Debugger(string app)
        {
            // A missing key gives null, which the tests read as the app no longer being blocked.
            return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + app)?.GetValue("debugger");
        }

        private static string MsiexecLog(Action run)
        {
            var log = Path.Combine(Work, "msiexec.log");
            // Deleting the log first means an old log cannot satisfy an assertion; an empty string
            // means nothing wrote it during run.
            File.Delete(log);
            // Processes started after this line inherit MSIEXEC_LOG, so the RunStart child
            // processes get it.
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
            run();
            return File.Exists(log) ? File.ReadAllText(log) : string.Empty;
        }

        [Fact]
        public async Task InstallBlocksTheAppWhileTheSetupRunsAndGivesItsExitCode()
        {
            // Runs on another thread so the test can read the registry while "sh -c 'sleep 2; exit
            // 7'" is still running.
            var run = Task.Run(() => Run(RunTypeEnum.Install, App(fileName: "sh", isip: "-c \"sleep 2; exit 7\"")));
            TestEnvironment.WaitFor(() => Debugger(AppProcess + ".exe") != null);
            // While the setup runs, the app's debugger value points at E2PUI in mode 2 with the
            // update message.
            Assert.Contains("E2PUI.exe\" 2 \"The application is being updated, please wait.\"", Debugger(AppProcess + ".exe").ToString());
            // The setup's exit code 7 comes back as RunCommand's result.
            Assert.Equal(7, await run);
            Assert.Null(Debugger(AppProcess + ".exe"));
            // After the run, the value is gone and ContinueProcess still reports success.
            Assert.True(Singleton<RegeditHelper>.Instance.ContinueProcess(AppProcess + ".exe"));

            // Both "install" here and "Install" below give exit code 0.
            Assert.Equal(0, RunStart("install", App()));
            Assert.Equal("1.0.0.0", File.ReadAllText(Marker));
            var msi = Path.Combine(Work, "app.msi");
            // For FileType "2" the runner calls msiexec with "/i <msi> /qn" followed by ISIP, here
            // "/norestart".
            Assert.Equal($"/i {msi} /qn /norestart\n", MsiexecLog(() => Assert.Equal(0, RunStart("Install", App("2", msi, "/norestart")))));
            // Reinstall with a null ISIP gives "/f <msi> /qn" with nothing appended.
            Assert.Equal($"/f {msi} /qn\n", MsiexecLog(() => RunStart("Reinstall", App("2", msi, null))));
        }

        [Fact]
        public void UninstallFindsTheEntryByPatternElseRunsTheCustomCommandLine()
        {
            // The result is not checked; this install only creates an entry for the uninstall to
            // find.
            RunStart("Install", App());
            Assert.Equal(0, RunStart("Uninstall", App()));
            Assert.False(File.Exists(Marker));
            // The log shows that the entry's QuietUninstallString was the command run.
            Assert.Contains($"QuietUninstallString -> \"{Setup}\" /uninstall /quiet", TestEnvironment.Log(CMTraceLogTypeEnum.JalteNix));

            RunStart("Install", App());
            var nameOnly = App();
            // A version pattern that matches nothing; the marker is still removed below, so a
            // display-name match is enough.
            nameOnly.SQLVersionInclude = "9.%";
            RunStart("Uninstall", nameOnly);
            Assert.False(File.Exists(Marker));
            Assert.Contains("Not Found DisplayVersion", TestEnvironment.Log(CMTraceLogTypeEnum.JalteNix));

            using (var key = Registry.LocalMachine.CreateSubKey(UninstallPath + @"\VeldeNorTestMsi"))
            {
                key.SetValue("DisplayName", "VeldeNor Test Msi");
                key.SetValue("DisplayVersion", "2.1");
                key.SetValue("UninstallString", "MsiExec.exe /I{0A1B2C3D-0000-0000-0000-000000000001}");
                // Flush writes the entry out before a new process has to read it.
                key.Flush();
            }
            var msiApp = App("2");
            msiApp.SQLDisplayNameInclude = "VeldeNor Test M_i";
            msiApp.SQLVersionInclude = "2%";
            var msiLog = MsiexecLog(() => Assert.Equal(0, RunStart("Uninstall", msiApp)));
            Registry.LocalMachine.DeleteSubKeyTree(UninstallPath + @"\VeldeNorTestMsi");
            // The entry's "MsiExec.exe /I{guid}" becomes an uninstall call of "/x {guid} /qn /lv
            // …".
            Assert.StartsWith("/x {0A1B2C3D-0000-0000-0000-000000000001} /qn /lv", msiLog);

            var custom = App(fileName: "sh");
            // No entry matches this name, so the runner runs FileName with USIP, and sh's exit
            // code 5 is returned unchanged.
            custom.SQLDisplayNameInclude = "No Such App%";
            custom.USIP = "-c \"exit 5\"";
            Assert.Equal(5, RunStart("Uninstall", custom));
            Assert.Contains("CustomCommandLine -> \"sh\" -c \"exit 5\"", TestEnvironment.Log(CMTraceLogTypeEnum.JalteNix));
        }

        [Theory]
        [InlineData(ProcessConflictProcessTypeEnum.Kill, true)]
        [InlineData(ProcessConflictProcessTypeEnum.None, false)]
        public void ConflictingProcessIsKilledOrLeftAlone(ProcessConflictProcessTypeEnum conflict, bool isKilled)
        {
            // A copy of sleep named vnsampleapp, running for 60 seconds.
            var app = TestEnvironment.StartNamedProcess(AppProcess);
            try
            {
                Assert.Equal(0, Run(RunTypeEnum.Install, App(conflict: conflict)));
                // With Kill, the process ends within 3 seconds; with None, it is still running
                // when the wait times out.
                Assert.Equal(isKilled, app.WaitForExit(3000));
            }
            finally
            {
                // Kills the copy if it is still running, so no instance is left for a later test.
                TestEnvironment.Stop(app);
            }
        }

        [Fact]
        public void ProcessesEndingWhileTheRunnerLooksForConflictsArePassedOver()
        {
            // Starts 300 short-lived processes one after another, so processes end while
            // CheckProcess reads the process list.
            var churn = TestEnvironment.Start("sh", "-c \"for i in $(seq 300); do /bin/true; done\"");
            try
            {
                // CheckProcess is called again and again until the shell is done; each call must
                // return true without throwing.
                while (!churn.HasExited)
                    Assert.True(Singleton<ProcessHelper>.Instance.CheckProcess(App()));
            }
            finally
            {
                TestEnvironment.Stop(churn);
            }
        }

        [Fact]
        public void InvalidItemOrEmptyConfigIsLoggedAndFails()
        {
            var config = Path.Combine(Work, "app.json");
            File.WriteAllText(config, Singleton<JsonHelper>.Instance.SerializeObject(App()));
            // "Bogus" is not a run type, so the runner item fails validation.
            var start = TestEnvironment.Start("mono", $"VeldeNor.JalteNix.exe Bogus \"{config}\"");
            start.WaitForExit();
            Assert.Equal(255, start.ExitCode);
            Assert.Contains("Error - Runner Item not validation", TestEnvironment.Log(CMTraceLogTypeEnum.JalteNix));
            // The setup did not run.
            Assert.False(File.Exists(Marker));
            // The empty config gives -1, and the log names the config path.
            Assert.Equal(-1, Run(RunTypeEnum.Install, null));
            Assert.Contains("Path : " + config, TestEnvironment.Log(CMTraceLogTypeEnum.JalteNix));
        }

        [Fact]
        public void E2PUIShowsTheMessageAndOnYesKillsTheProcessAndExits200()
        {
            // In mode 2, E2PUI shows the message with an OK button, and pressing Enter closes it
            // with exit code 0.
            var message = TestEnvironment.Start("mono", "E2PUI.exe 2 \"The application is being updated, please wait.\"");
            TestEnvironment.PressEnter("^OK$");
            Assert.True(message.WaitForExit(30000));
            Assert.Equal(0, message.ExitCode);

            var app = TestEnvironment.StartNamedProcess(AppProcess);
            try
            {
                // The quotes are escaped so the JSON reaches E2PUI as one command-line argument.
                var json = Singleton<JsonHelper>.Instance.SerializeObject(App(conflict: ProcessConflictProcessTypeEnum.Confirm)).Replace("\"", "\\\"");
                // Standard error is redirected so that a wrong exit code is reported together with
                // what E2PUI printed.
                var confirm = Process.Start(new ProcessStartInfo("mono", $"E2PUI.exe 1 \"{json}\"") { WorkingDirectory = TestEnvironment.InstallDir, UseShellExecute = false, RedirectStandardError = true });
                TestEnvironment.PressEnter("^Yes$");
                Assert.True(confirm.WaitForExit(30000));
                // In mode 1 with Confirm, answering Yes gives exit code 200 and ends the listed
                // process.
                Assert.True(confirm.ExitCode == 200, confirm.ExitCode + " " + confirm.StandardError.ReadToEnd());
                Assert.True(app.WaitForExit(3000));
            }
            finally
            {
                TestEnvironment.Stop(app);
            }
        }
    }
}
