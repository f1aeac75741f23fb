using Common.Common.Generics;
using System;
using System.Text;

using Registry = Microsoft.Win32.Registry;
using RegistryHive = Microsoft.Win32.RegistryHive;
using RegistryKey = Microsoft.Win32.RegistryKey;
using RegistryValueKind = Microsoft.Win32.RegistryValueKind;
using RegistryView = Microsoft.Win32.RegistryView;

namespace Common.Common.Helpers
{
    public class RegistryHelper : Singleton<RegistryHelper>
    {
        #region 1) Registry Key

        /// <summary>
        /// adapter class to translate RegistryKey "Values" into a .reg
        ///- properly formatted output
        /// </summary>
        private void ProcessValueNames(ref StringBuilder sb, RegistryKey Key)
        {
            try
            {
                string[] valuenames = Key.GetValueNames();
                if (valuenames == null || valuenames.Length == 0)
                    return;
                foreach (string valuename in valuenames)
                {
                    object obj = Key.GetValue(valuename);
                    RegistryValueKind kind = Key.GetValueKind(valuename);
                    if (obj != null)
                    {
                        // Each value is written as its kind name in lower case followed by
                        // ToString(), so binary and multi-string values do not come out in true
                        // .reg encoding.
                        sb.AppendLine("\"" + valuename + "\"=" + kind.ToString().ToLower() + ":" + obj.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // throw ex restarts the stack trace at this method.
                throw ex;
            }
        }

        /// <summary>
        /// adapter class to provide the registry key formatting expected by .reg
        ///- subkeys are quoted with square brackets
        /// </summary>
        private void OutputRegKey(ref StringBuilder sb, RegistryKey Key)
        {
            try
            {
                sb.AppendLine("[" + Key.Name + "]");
                string[] subkeys = Key.GetSubKeyNames();
                if (subkeys == null || subkeys.Length == 0)
                {
                    ProcessValueNames(ref sb, Key);
                    return;
                }

                foreach (string k in subkeys)
                {
                    // OpenSubKey returns null for a subkey that cannot be opened, and that null
                    // then fails inside the recursive call.
                    using (RegistryKey SubKey = Key.OpenSubKey(k))
                    {
                        sb.AppendLine();
                        OutputRegKey(ref sb, SubKey);
                    }
                }

                // Values of a key are written after all of its subkeys.
                ProcessValueNames(ref sb, Key);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// genaric expprter with option to specify different branch base hive
        /// </summary>
        public (bool isSucceed, string message) RegistryExport(RegistryHive hive, string path)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Windows Registry Editor Version 5.00");
                sb.AppendLine();
                // The 64-bit view is always used, even from a 32-bit process.
                using (RegistryKey BaseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    // A missing path makes SubKey null, so the export fails and comes back as
                    // (false, message).
                    using (RegistryKey SubKey = BaseKey.OpenSubKey(path))
                    {
                        OutputRegKey(ref sb, SubKey);
                    }
                }

                return (true, sb.ToString());
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        #endregion
    }
}
