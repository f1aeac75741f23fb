/*
 * Exports a registry branch as text in the .reg file format. RegistryExport writes the header and
 * opens the branch, OutputRegKey emits one bracketed section per key and recurses into subkeys
 * depth-first, and ProcessValueNames writes each value in its typed encoding with help from ToHex.
 * The text goes back in the message slot of the result, and any error in the recursion becomes
 * (false, message).
 */
using Common.Common.Generics;
using System;
using System.Text;

using Microsoft.Win32;

namespace Common.Common.Helpers
{
    public class RegistryHelper : Singleton<RegistryHelper>
    {
        #region Registry Key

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
                    // DoNotExpandEnvironmentNames keeps %VAR% references in their raw form, so
                    // expandable strings are written as stored.
                    object obj = Key.GetValue(valuename, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    RegistryValueKind kind = Key.GetValueKind(valuename);
                    // Values that read back as null are skipped and get no line.
                    if (obj != null)
                    {
                        // Each value is written in its .reg encoding: a quoted string, a dword in hex,
                        // or the other kinds as hex bytes (strings in UTF-16 with their terminators).
                        string data;
                        switch (kind)
                        {
                            // Backslashes are doubled and quotes escaped, so a value like C:\a
                            // becomes "C:\\a".
                            case RegistryValueKind.String: data = "\"" + obj.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; break;
                            // The value is written as 8 hex digits: 255 becomes dword:000000ff,
                            // and -1 becomes dword:ffffffff.
                            case RegistryValueKind.DWord: data = "dword:" + ((int)obj).ToString("x8"); break;
                            // BitConverter uses the machine's byte order, which is little-endian
                            // on Windows, as .reg files expect.
                            case RegistryValueKind.QWord: data = "hex(b):" + ToHex(BitConverter.GetBytes((long)obj)); break;
                            case RegistryValueKind.ExpandString: data = "hex(2):" + ToHex(Encoding.Unicode.GetBytes(obj + "\0")); break;
                            // Strings are joined with NUL separators and end with two NULs, which
                            // marks the end of the list.
                            case RegistryValueKind.MultiString: data = "hex(7):" + ToHex(Encoding.Unicode.GetBytes(string.Join("\0", (string[])obj) + "\0\0")); break;
                            case RegistryValueKind.Binary: data = "hex:" + ToHex((byte[])obj); break;
                            default: data = kind.ToString().ToLower() + ":" + obj.ToString(); break;
                        }
                        sb.AppendLine("\"" + valuename + "\"=" + data);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// {0x01, 0xAB} gives "01-AB" from BitConverter, which becomes "01,ab".
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace('-', ',').ToLower();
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
                // A key with no subkeys writes only its values.
                if (subkeys == null || subkeys.Length == 0)
                {
                    ProcessValueNames(ref sb, Key);
                    return;
                }

                // Each subkey section starts after a blank line and is written fully, with its own
                // subkeys, before the next one.
                foreach (string k in subkeys)
                {
                    using (RegistryKey SubKey = Key.OpenSubKey(k))
                    {
                        sb.AppendLine();
                        OutputRegKey(ref sb, SubKey);
                    }
                }

                // A key's own values are written after the sections of all its subkeys, not right
                // under its header.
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
                // The .reg format requires this header line, followed by a blank line.
                sb.AppendLine("Windows Registry Editor Version 5.00");
                sb.AppendLine();
                // The 64-bit view is forced, so 64-bit keys are read even from a 32-bit process.
                using (RegistryKey BaseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                {
                    // path is relative to the hive. If it does not exist, SubKey is null and the
                    // export returns false with the exception message.
                    using (RegistryKey SubKey = BaseKey.OpenSubKey(path))
                    {
                        OutputRegKey(ref sb, SubKey);
                    }
                }

                // On success, message holds the whole .reg text; nothing is written to a file.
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
