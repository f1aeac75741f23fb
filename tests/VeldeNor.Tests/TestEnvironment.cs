using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Common.Common.Generics;
using VeldeNor.Common;
using VeldeNor.Common.Base;
using VeldeNor.Common.Helpers;
using Xunit;

// The parts share one install folder (this test folder), its settings, logs and registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeldeNor.Tests
{
    /// <summary>
    /// Every test class is in this collection, whose end stops the vendor server stand-in.
    /// </summary>
    [CollectionDefinition("Programs")]
    public class ProgramsCollection : ICollectionFixture<ProgramsCollection>, IDisposable
    {
        public void Dispose()
        {
            TestEnvironment.StopVendorServer();
        }
    }

    /// <summary>
    /// The install folder of the tests, the vendor server stand-in, and helpers to run and watch the programs.
    /// </summary>
    public static class TestEnvironment
    {
        public static readonly string InstallDir = VeldeNorCommonConstants.InstallDir;
        public static readonly string VendorFolder = Path.Combine(InstallDir, "www");
        public static readonly int VendorPort = FreePort();
        private static readonly Lazy<Process> vendorServer = new Lazy<Process>(StartVendorServer);

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the vendor server stand-in once, serving VendorFolder with the catalog and setup 1.0.0.0.
        /// </summary>
        public static string VendorUrl(string path)
        {
            Assert.False(vendorServer.Value.HasExited);
            return $"http://127.0.0.1:{VendorPort}/{path}";
        }

        public static void StopVendorServer()
        {
            if (vendorServer.IsValueCreated)
                Stop(vendorServer.Value);
        }

        private static Process StartVendorServer()
        {
            Directory.CreateDirectory(VendorFolder);
            File.Copy(Path.Combine(InstallDir, "..", "..", "..", "..", "stubs", "VendorServer", "www", "catalog.json"), Path.Combine(VendorFolder, "catalog.json"), true);
            File.Copy(Path.Combine(InstallDir, "VeldeNorSetup.exe"), Path.Combine(VendorFolder, "VeldeNorSetup.exe"), true);
            var process = Process.Start(new ProcessStartInfo("mono", $"VendorServer.exe {VendorPort} \"{VendorFolder}\"") { WorkingDirectory = InstallDir, UseShellExecute = false, RedirectStandardOutput = true });
            process.BeginOutputReadLine();
            WaitFor(() =>
            {
                try
                {
                    new TcpClient("127.0.0.1", VendorPort).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
            return process;
        }

        /// <summary>
        /// Fresh settings with every URL at the vendor server stand-in, changed by change; no logs.
        /// </summary>
        public static ClientSettings ResetSettings(Action<ClientSettings> change = null)
        {
            foreach (var folder in new[] { "Settings", "Logs", "Download" })
                if (Directory.Exists(Path.Combine(InstallDir, folder)))
                    Directory.Delete(Path.Combine(InstallDir, folder), true);
            var settings = new ClientSettings();
            settings.UrlSettings = new UrlSettings
            {
                VendorApiUrl = VendorUrl("api/client/latest-version"),
                LicenseServerUrl = VendorUrl("api/license"),
                CatalogUrl = VendorUrl("files/catalog.json"),
                WSUSServerUrl = VendorUrl("wsus/publish"),
                IntuneServerUrl = VendorUrl("intune/publish"),
                DefenderServerUrl = VendorUrl("defender/publish")
            };
            change?.Invoke(settings);
            Singleton<ClientSettingsHelper>.Instance.SetClientSettings(settings);
            Singleton<ClientSettingsHelper>.Instance.InitFiles();
            return settings;
        }

        public static string Log(CMTraceLogTypeEnum logType)
        {
            var file = Path.Combine(InstallDir, "Logs", logType + ".log");
            if (!File.Exists(file))
                return string.Empty;
            // Read as a log viewer reads, so that a program in this process can go on writing it.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public static int Count(string text, string part)
        {
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30, Func<string> state = null)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out " + state?.Invoke());
                Thread.Sleep(200);
            }
        }

        public static Process Start(string fileName, string arguments)
        {
            return Process.Start(new ProcessStartInfo(fileName, arguments) { WorkingDirectory = InstallDir, UseShellExecute = false });
        }

        /// <summary>
        /// Waits for a visible window whose title matches name and presses Enter in it (a dialog's button).
        /// </summary>
        public static void PressEnter(string name)
        {
            string window = null;
            WaitFor(() => (window = Output("xdotool", $"search --onlyvisible --name \"{name}\"").Split('\n').FirstOrDefault(x => x.Trim().Length > 0)) != null);
            Thread.Sleep(500);
            // xdotool stays a while after the key, so that no process ends while the dialog's program
            // goes through the process list (Mono throws reading the name of a process that has ended).
            Output("xdotool", $"key --window {window.Trim()} Return sleep 2");
        }

        /// <summary>Ends the process, if it still runs, and waits until it is gone.</summary>
        public static void Stop(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }

        public static string Output(string fileName, string arguments)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// A copy of the sleep program under the name given, so that a test can find and end it.
        /// </summary>
        public static Process StartNamedProcess(string name)
        {
            var file = Path.Combine(InstallDir, name);
            if (!File.Exists(file))
                File.Copy("/bin/sleep", file);
            Output("chmod", $"+x \"{file}\"");
            return Start(file, "60");
        }

        /// <summary>
        /// A loopback HTTP server: handle answers each request, each on its own thread.
        /// </summary>
        public static HttpListener StartHttpServer(int port, Action<HttpListenerContext> handle)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    Task.Run(() =>
                    {
                        handle(context);
                        context.Response.Close();
                    });
                }
            });
            return listener;
        }
    }
}
