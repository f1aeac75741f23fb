// Stand-in for the product's setup program. Run as it is (or with /quiet), it "installs": it writes
// the marker <its path>.installed and its own Uninstall entry in the registry. With /uninstall it
// removes both. Its file version is set at build time.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace StandInSetup
{
    internal static class Program
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VeldeNorStandInSetup";

        private static int Main(string[] args)
        {
            var path = Assembly.GetExecutingAssembly().Location;
            var marker = path + ".installed";
            if (Array.IndexOf(args, "/uninstall") >= 0)
            {
                File.Delete(marker);
                Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
                Console.WriteLine("uninstalled");
                return 0;
            }
            var version = FileVersionInfo.GetVersionInfo(path).FileVersion;
            File.WriteAllText(marker, version);
            using (var key = Registry.LocalMachine.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "VeldeNor Stand-in Setup");
                key.SetValue("DisplayVersion", version);
                key.SetValue("UninstallString", $"\"{path}\" /uninstall");
                key.SetValue("QuietUninstallString", $"\"{path}\" /uninstall /quiet");
            }
            Console.WriteLine("installed " + version);
            return 0;
        }
    }
}
