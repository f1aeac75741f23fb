/*
 * Blocks and unblocks the launching of a program by name through the Image File Execution Options
 * key under HKLM, writing to both the 64-bit and the 32-bit registry views. StopProcess sets a
 * debugger value, so Windows starts the UI tool next to this assembly, with a wait message,
 * instead of the program. ContinueProcess deletes that value again. RunnerToolBusiness calls them
 * in that order around an installer run. Both return false instead of throwing when registry
 * access fails, for example without write rights to HKLM.
 */
using Common.Common.Generics;
using VeldeNor.JalteNix.Core.Constants;
using VeldeNor.JalteNix.Core.Enums;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace VeldeNor.JalteNix.Core.Helpers
{
    //https://docs.microsoft.com/en-us/windows/win32/sysinfo/image-file-execution-options
    //https://github.com/microsoft/WindowsXPTaskbarSource/blob/7054dcdb5de29ceed3aae066447b63c033523e91/src/taskman/taskman/regkey.cpp

    public class RegeditHelper : Singleton<RegeditHelper>
    {
        /// <summary>
        /// Resolved in StopProcess against the directory of the executing assembly, not the working
        /// directory.
        /// </summary>
        private string uiFileName = CoreConstant.UIToolName;
        public bool StopProcess(String fileName)
        {
            try
            {
                const string imageFileExecutionOptionsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";
                var registries = new List<RegistryKey>
                {
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                };
                // The debugger command is the quoted UI tool path, the ShowMessage number and the
                // quoted message; Windows adds the blocked program's own command line after it.
                var parameter = $"\"{Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)}\\{uiFileName}\" {Convert.ToInt32(UIConfirmTypeEnum.ShowMessage)} \"The application is being updated, please wait.\"";

                foreach (var registryKey in registries)
                {
                    // Each base key is disposed after its write; CreateSubKey creates the
                    // per-program key when it is missing and opens it writable otherwise.
                    using (registryKey)
                    using (var subKey = registryKey.CreateSubKey(imageFileExecutionOptionsKey + "\\" + fileName, true))
                        subKey.SetValue("debugger", parameter);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Only the debugger value is removed; the per-program key made by StopProcess stays in
        /// place, and a missing key or value does not count as an error.
        /// </summary>
        public bool ContinueProcess(String fileName)
        {
            try
            {
                const string imageFileExecutionOptionsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\";
                // The constant ends in a backslash, so for "app.exe" the path becomes ...\Image
                // File Execution Options\app.exe; a null fileName throws here and yields false.
                var subKeyPath = fileName.Insert(0, imageFileExecutionOptionsKey);
                var registries = new List<RegistryKey>
                {
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                };

                // Both views may be the same key, so the value may already be gone in the second.
                foreach (var registryKey in registries)
                {
                    using (registryKey)
                    using (var subKey = registryKey.OpenSubKey(subKeyPath, true))
                        subKey?.DeleteValue("debugger", false);
                }
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
