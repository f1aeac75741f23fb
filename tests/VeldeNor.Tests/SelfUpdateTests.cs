/*
 * Runs VeldeNor.Client.SelfUpdate.exe as separate Mono processes and checks what they leave
 * behind. The checks cover the Run log, Settings/SelfUpdateSettings.json, the client settings and
 * the ".installed" marker that the downloaded setup writes in the Download folder.
 * WriteSelfUpdateSettings points ClientDownloadUrl at a chosen server, and the vendor folder
 * decides whether a newer setup (VeldeNorSetup2.exe) is on offer. Dialogs are found and answered
 * with xdotool, and the finally blocks kill any updater still running.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Common.Common.Generics;
using Common.Common.Helpers;
using VeldeNor.Client.SelfUpdate.Base;
using VeldeNor.Common.Helpers;
using Xunit;

namespace VeldeNor.Tests
{
    /// <summary>
    /// The self-updater run as its users run it, `mono VeldeNor.Client.SelfUpdate.exe [/i]`, under Xvfb.
    /// </summary>
    [Collection("Programs")]
    public class SelfUpdateTests
    {
        /// <summary>
        /// ResetSettings deletes the Settings folder, so a first start has to create this file.
        /// </summary>
        private static readonly string SettingsFile = Path.Combine(TestEnvironment.InstallDir, "Settings", "SelfUpdateSettings.json");

        /// <summary>
        /// Reads the file again on each access, so a WaitFor on it sees lines written later.
        /// </summary>
        private static string RunLog => TestEnvironment.Log(CMTraceLogTypeEnum.Run);

        private static Process StartUpdater(string arguments = "")
        {
            return TestEnvironment.Start("mono", "VeldeNor.Client.SelfUpdate.exe " + arguments);
        }

        /// <summary>Settings whose setup download is version 1.0.0.0, by default at the vendor server stand-in.</summary>
        private static void WriteSelfUpdateSettings(string url = null)
        {
            // Without a url, VendorUrl starts the vendor server process on first use and points at
            // its copy of setup 1.0.0.0.
            var settings = new SelfUpdateSettings { ClientDownloadUrl = url ?? TestEnvironment.VendorUrl("files/VeldeNorSetup.exe"), ProductServiceName = "TestService" };
            Singleton<FileHelper>.Instance.WriteToFile(SettingsFile, Singleton<JsonHelper>.Instance.SerializeObject(settings));
        }

        [Fact]
        public void FirstStartWritesTheSettingsAndASecondInstanceClosesItself()
        {
            TestEnvironment.ResetSettings();
            var first = StartUpdater();
            Process second = null;
            try
            {
                // Waits for both the file and the log line, so the file is complete before it is
                // read.
                TestEnvironment.WaitFor(() => File.Exists(SettingsFile) && RunLog.Contains("SelfUpdateSetting.json file created"));
                // Settings created on first start name the product service "WelveTra".
                Assert.Equal("WelveTra", Singleton<JsonHelper>.Instance.DeserizalizeObject<SelfUpdateSettings>(File.ReadAllText(SettingsFile)).ProductServiceName);
                // The window shows once the first instance is past its own duplicate check.
                TestEnvironment.WaitFor(() => TestEnvironment.Output("xdotool", "search --onlyvisible --name \"^Self Update$\"").Trim().Length > 0);
                // Started while the first instance's window is visible, so it must find the first
                // instance.
                second = StartUpdater();
                // The Run log is the failure message, which shows how far the second instance got.
                Assert.True(second.WaitForExit(30000), RunLog);
                Assert.Contains("Duplicate instance running, current was closed", RunLog);
                // Only the second instance closes; the first keeps running.
                Assert.False(first.HasExited);
            }
            finally
            {
                TestEnvironment.Stop(first);
                // second stays null when the test fails before starting it.
                if (second != null)
                    TestEnvironment.Stop(second);
            }
        }

        [Fact]
        public void MatchingSetupIsDownloadedOnceAndRun()
        {
            // /i and the auto self-update setting together, and the button pressed during the download.
            TestEnvironment.ResetSettings(s => s.GeneralSettings.UpdateSettings.isAutoSelfUpdate = true);
            var setup = File.ReadAllBytes(Path.Combine(TestEnvironment.InstallDir, "VeldeNorSetup.exe"));
            var downloads = 0;
            var port = TestEnvironment.FreePort();
            // The handler counts each request and waits 4 seconds before answering, which leaves
            // time to press the button while the download is in progress.
            var server = TestEnvironment.StartHttpServer(port, context =>
            {
                Interlocked.Increment(ref downloads);
                Thread.Sleep(4000);
                context.Response.OutputStream.Write(setup, 0, setup.Length);
            });
            WriteSelfUpdateSettings($"http://127.0.0.1:{port}/VeldeNorSetup.exe");
            // With no VeldeNorSetup2.exe in the vendor folder, no newer version is offered, and
            // "version mismatch" must not be logged.
            File.Delete(Path.Combine(TestEnvironment.VendorFolder, "VeldeNorSetup2.exe"));
            var updater = StartUpdater("/i");
            try
            {
                // Pressing the Self Update button during the download must not start a second
                // download.
                TestEnvironment.PressEnter("^Self Update$");
                var marker = Path.Combine(TestEnvironment.InstallDir, "Download", "VeldeNorSetup.exe.installed");
                TestEnvironment.WaitFor(() => File.Exists(marker));
                Assert.Equal("1.0.0.0", File.ReadAllText(marker));
                // A second download at the same time would fail on the setup file the first one writes.
                Assert.Equal(1, downloads);
                Assert.DoesNotContain("Error occured", RunLog);
                // The service named in the settings, "TestService", is not installed, and the log
                // says so.
                Assert.Contains("TestService not found", RunLog);
                Assert.DoesNotContain("version mismatch", RunLog);
            }
            finally
            {
                server.Stop();
                TestEnvironment.Stop(updater);
            }
        }

        [Fact]
        public void MismatchTurnsAutoSelfUpdateOffAndExits()
        {
            TestEnvironment.ResetSettings(s => s.GeneralSettings.UpdateSettings.isAutoSelfUpdate = true);
            WriteSelfUpdateSettings();
            var newer = Path.Combine(TestEnvironment.VendorFolder, "VeldeNorSetup2.exe");
            File.Copy(Path.Combine(TestEnvironment.InstallDir, "VeldeNorSetup2.exe"), newer, true);
            var updater = StartUpdater();
            try
            {
                TestEnvironment.WaitFor(() => RunLog.Contains("Download File Version : 1.0.0.0 Latest File Version : 2.0.0.0"));
                // After the mismatch, the auto self-update setting is switched off in the client
                // settings.
                Assert.False(Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1.GeneralSettings.UpdateSettings.isAutoSelfUpdate);
                // The downloaded setup was not run.
                Assert.False(File.Exists(Path.Combine(TestEnvironment.InstallDir, "Download", "VeldeNorSetup.exe.installed")));
                // The updater exits once its message is answered with OK.
                TestEnvironment.PressEnter("^OK$");
                Assert.True(updater.WaitForExit(30000));
            }
            finally
            {
                // Removed so that later tests find no newer version.
                File.Delete(newer);
                TestEnvironment.Stop(updater);
            }
        }
    }
}
