/*
 * Runs one install, reinstall or uninstall job described by a JSON config file. RunCommand reads
 * the config into an AppInfoItem and lets ProcessHelper deal with conflicting processes. For
 * install and reinstall it launches the installer, an exe directly or an msi through msiexec,
 * between RegeditHelper blocking and unblocking the listed process names. For uninstall it scans
 * the HKLM Uninstall keys of one or both registry views, picks an entry by SQL LIKE-style name and
 * version patterns, and runs that entry's uninstall string. Progress and errors go to the
 * FileLogBusiness log made in the constructor.
 */
using Common.Common.Extensions;
using Common.Common.Generics;
using Common.Common.Helpers;
using VeldeNor.Common.Helpers;
using VeldeNor.JalteNix.Core.Base;
using VeldeNor.JalteNix.Core.Business;
using VeldeNor.JalteNix.Core.Enums;
using VeldeNor.JalteNix.Core.Items;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using VeldeNor.JalteNix.Core.Helpers;
using System.Globalization;
using System.Text.RegularExpressions;

namespace VeldeNor.JalteNix
{
    /// <summary>
    /// Selects the branch of RunCommand's switch; for exe packages Install and Reinstall run the
    /// same command, for msi packages they differ only in the msiexec switch (/i versus /f).
    /// </summary>
    public enum RunTypeEnum
    {
        Install,
        Reinstall,
        Uninstall
    }

    public class RunnerToolBusiness
    {
        /// <summary>
        /// Every message of this class goes through this field; the constructor sets it to a
        /// FileLogBusiness.
        /// </summary>
        private ILog log;
        public RunnerToolBusiness()
        {
            log = new FileLogBusiness();
        }
        /// <summary>
        /// Returns -1 when the runner item fails IsValid or the config file is empty, and the
        /// second tuple value from SystemHelper when a command runs. It returns 0 when no branch
        /// runs a command, such as a FileType other than "1" or "2", or an msi uninstall with no
        /// registry match.
        /// </summary>
        public int RunCommand(RunnerItem runnerItem)
        {
            if (!runnerItem.IsValid())
            {
                log.SetLog("Error - Runner Item not validation");
                return -1;
            }
            // The text read here is the one deserialized; an empty file stops the run before any
            // process or registry work.
            var content = File.ReadAllText(runnerItem.ConfigFilePath);
            if (content == null || content.Length == 0)
            {
                // Logs the path so that the empty config can be traced.
                var sb = new StringBuilder();
                sb.AppendLine("Path : " + runnerItem.ConfigFilePath);
                sb.AppendLine("Content : " + File.ReadAllText(runnerItem.ConfigFilePath, Encoding.UTF8));

                log.SetLog(sb.ToString());
                return -1;
            }
            // Every branch below takes its FileType, FileName, argument strings, process names and
            // registry criteria from this object.
            var parameters = Singleton<JsonHelper>.Instance.DeserizalizeObject<AppInfoItem>(content);

            //İşleme başlamadan önce kontrol gerçekleştiriliyor
            Singleton<ProcessHelper>.Instance.CheckProcess(parameters);

            // Directory of the running assembly; SystemHelper.ProcessFile receives it with each
            // installer command.
            var executePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            log.SetLog("Execute Path : " + executePath);

            try
            {
                // The config is read again here only for the log; a failure is logged and the run
                // goes on.
                var sb = new StringBuilder();
                sb.AppendLine("Config File Content");
                sb.AppendLine(File.ReadAllText(runnerItem.ConfigFilePath));
                log.SetLog(sb.ToString());
            }
            catch (Exception ex)
            {
                log.SetLog("Error - " + ex.Message + " " + ex.StackTrace);
            }

            switch (runnerItem.RunType)
            {
                case RunTypeEnum.Install:
                    // Runs FileName itself with ISIP as its arguments, or none when ISIP is null;
                    // the listed processes are blocked through Image File Execution Options only
                    // while ProcessFile runs.
                    if (parameters.FileType == "1")//FileType 1=Exe
                    {
                        var args = (parameters.ISIP ?? "").Trim();
                        var cmd = parameters.FileName;
                        log.SetLog("Run Command = " + cmd + " " + args);
                        PreventTheProgramFromRunning(parameters, true);
                        var status = Singleton<SystemHelper>.Instance.ProcessFile(executePath, cmd, args);
                        PreventTheProgramFromRunning(parameters, false);

                        return status.Item2;
                    }
                    else if (parameters.FileType == "2")//FileType 2=msi
                    {
                        // For FileName setup.msi and ISIP ALLUSERS=1 this gives: /i "setup.msi"
                        // /qn ALLUSERS=1. With ISIP null the text ends in a space, which Trim
                        // removes.
                        var args = ("/i \"" + parameters.FileName + "\" /qn " + parameters.ISIP).Trim();
                        var cmd = "msiexec.exe";
                        log.SetLog("Run Command = " + cmd + " " + args);
                        PreventTheProgramFromRunning(parameters, true);
                        var status = Singleton<SystemHelper>.Instance.ProcessFile(executePath, cmd, args);
                        PreventTheProgramFromRunning(parameters, false);
                        return status.Item2;
                    }
                    break;
                case RunTypeEnum.Reinstall:
                    // Same command as the exe install branch.
                    if (parameters.FileType == "1")//FileType 1=Exe
                    {
                        var args = (parameters.ISIP ?? "").Trim();
                        var cmd = parameters.FileName;
                        log.SetLog("Run Command = " + cmd + " " + args);
                        PreventTheProgramFromRunning(parameters, true);
                        var status = Singleton<SystemHelper>.Instance.ProcessFile(executePath, cmd, args);
                        PreventTheProgramFromRunning(parameters, false);
                        return status.Item2;
                    }
                    else if (parameters.FileType == "2")//FileType 2= msi
                    {
                        // Same as the msi install except for /f, which tells msiexec to repair the
                        // product already installed from this package.
                        var args = ("/f \"" + parameters.FileName + "\" /qn " + parameters.ISIP).Trim();
                        var cmd = "msiexec.exe";
                        log.SetLog("Run Command = " + cmd + " " + args);
                        PreventTheProgramFromRunning(parameters, true);
                        var status = Singleton<SystemHelper>.Instance.ProcessFile(executePath, cmd, args);
                        PreventTheProgramFromRunning(parameters, false);
                        return status.Item2;
                    }
                    break;
                case RunTypeEnum.Uninstall:
                    // Item1 tells whether an Uninstall entry matched; Item2 is that entry, and
                    // null otherwise.
                    var registeryResult = SearchRegisteryInfo(parameters);
                    if (registeryResult.Item1)
                    {
                        // Logs only one of the two strings, preferring the quiet one when both are
                        // set.
                        if (registeryResult.Item2.QuietUninstallString.IsNotNullOrEmpty())
                        {
                            log.SetLog("QuietUninstallString -> " + registeryResult.Item2.QuietUninstallString);
                        }
                        else if (registeryResult.Item2.UninstallString.IsNotNullOrEmpty())
                        {
                            log.SetLog("UninstallString -> " + registeryResult.Item2.UninstallString);
                        }

                        // An exe package can still be registered through Windows Installer, so
                        // both registry strings are checked for "msiexec" ignoring case. isMsi is
                        // true if either of them contains it; the quiet string is checked first.
                        if (parameters.FileType == "1")//FileType 1= Exe
                        {
                            var commandArguments = new StringBuilder();
                            bool isMsi = false;
                            if (registeryResult.Item2.QuietUninstallString.IsNotNullOrEmpty())
                            {
                                isMsi = registeryResult.Item2.QuietUninstallString.ToLower(CultureInfo.InvariantCulture).Contains("msiexec");
                            }
                            if (!isMsi)
                            {
                                if (registeryResult.Item2.UninstallString.IsNotNullOrEmpty())
                                {
                                    isMsi = registeryResult.Item2.UninstallString.ToLower(CultureInfo.InvariantCulture).Contains("msiexec");
                                }
                            }
                            // When isMsi is true, UninstallReplace turns the string into a silent
                            // /x call with logging, still preferring the quiet string when it is
                            // set, even if only the plain string contained msiexec; otherwise the
                            // chosen string runs unchanged. With neither string set, an empty
                            // command is passed on.
                            if (isMsi)
                            {
                                if (registeryResult.Item2.QuietUninstallString.IsNotNullOrEmpty())
                                {
                                    commandArguments.Append(UninstallReplace(registeryResult.Item2.QuietUninstallString));
                                }
                                else if (registeryResult.Item2.UninstallString.IsNotNullOrEmpty())
                                {
                                    commandArguments.Append(UninstallReplace(registeryResult.Item2.UninstallString));
                                }
                            }
                            else if (registeryResult.Item2.QuietUninstallString.IsNotNullOrEmpty() &&
                                     isMsi == false)
                            {
                                commandArguments.Append(registeryResult.Item2.QuietUninstallString);
                            }
                            else if (registeryResult.Item2.UninstallString.IsNotNullOrEmpty() &&
                                     isMsi == false)
                            {
                                commandArguments.Append(registeryResult.Item2.UninstallString);
                            }
                            // RunDosCommand executes the chosen string, and the second value of
                            // its tuple becomes RunCommand's result.
                            return Singleton<SystemHelper>.Instance.RunDosCommand(commandArguments.ToString().Trim()).Item2;
                        }
                        else if (parameters.FileType == "2")//FileType 2= msi
                        {
                            // For msi packages the registry string always goes through
                            // UninstallReplace, without a check for msiexec.
                            var commandArguments = new StringBuilder();
                            if (registeryResult.Item2.QuietUninstallString.IsNotNullOrEmpty())
                            {
                                commandArguments.Append(UninstallReplace(registeryResult.Item2.QuietUninstallString));
                            }
                            else if (registeryResult.Item2.UninstallString.IsNotNullOrEmpty())
                            {
                                commandArguments.Append(UninstallReplace(registeryResult.Item2.UninstallString));
                            }
                            return Singleton<SystemHelper>.Instance.RunDosCommand(commandArguments.ToString().Trim()).Item2;
                        }
                    }
                    else
                    {
                        // No Uninstall entry matched, so an exe package is removed by running
                        // FileName in quotes followed by USIP; for tool.exe and /S this gives
                        // "tool.exe" /S. An msi package without a match ends at return 0.
                        if (parameters.FileType == "1")//FileType 1= Exe
                        {
                            var commandArguments = new StringBuilder();
                            commandArguments.Append($"\"{parameters.FileName}\"");
                            commandArguments.Append($" {parameters.USIP}");
                            log.SetLog(string.Format("CustomCommandLine -> {0}", commandArguments));
                            return Singleton<SystemHelper>.Instance.RunDosCommand(commandArguments.ToString().Trim()).Item2;
                        }
                    }
                    break;
                default:
                    break;
            }
            return 0;
        }
        /// <summary>
        /// Rewrites an msiexec uninstall string into a silent uninstall with a verbose log.
        /// "MsiExec.exe /I{ABC}" becomes MsiExec.exe /x "{ABC}" /qn /lv "&lt;cwd&gt;\msi.log": /I
        /// turns into /x, the product code is quoted, and the double spaces this creates are
        /// collapsed. The log goes to the current working directory.
        /// </summary>
        private static string UninstallReplace(string uninstallString)
        {
            string quietOption = "/qn";
            string logOption = "/lv \"" + Directory.GetCurrentDirectory() + "\\msi.log\"";
            string uninstallCommand = uninstallString.Replace("/X", "/x ").Replace("/i", "/x ").Replace("/I", "/x ").Replace("{", " \"{").Replace("}", "}\" ");
            return (uninstallCommand + " " + quietOption + " " + logOption).Replace("  ", " ");
        }

        /// <summary>
        /// Returns the match from the first view that has one; a null AppInfoItem or no match in
        /// any view gives (false, null).
        /// </summary>
        private (bool, RegisteryInfoItem) SearchRegisteryInfo(AppInfoItem appInfoItem)
        {
            if (appInfoItem == null)
            {
                return (false, null);
            }

            //SQLDisplayNameInclude ve SQLVersionInclude uygulama kurulurken bulunmayabiliyor.

            List<RegistryView> registryViewList = new List<RegistryView>();
            // A 64-bit package is looked up only in the 64-bit view. Otherwise the 32-bit view is
            // searched first, so a 32-bit entry wins when both views match.
            if (appInfoItem.Is64Bit)
            {
                registryViewList.Add(RegistryView.Registry64);
            }
            else
            {
                //Her şeyi aratmak mantıklı geliyor
                registryViewList.Add(RegistryView.Registry32);
                registryViewList.Add(RegistryView.Registry64);
            }

            foreach (var registryView in registryViewList)
            {
                var result = SearchKey(registryView, appInfoItem);
                if (result != null)
                {
                    return (true, result);
                }
            }

            return (false, null);
        }

        /// <summary>
        /// Loads every Uninstall entry of the view and logs them all, then tries name and version
        /// together and falls back to the name alone.
        /// </summary>
        private RegisteryInfoItem SearchKey(RegistryView registryView, AppInfoItem appInfoItem)
        {
            //DisplayName
            //DisplayVersion
            //UninstallString
            var registeryInfoItemFields = typeof(RegisteryInfoItem).GetProperties();
            // RegisteryInfoItem's property names serve as the registry value names read from each
            // entry.
            var data = InitRegistryUninstallKeys(ref registeryInfoItemFields, registryView);

            var sb = new StringBuilder();
            foreach (var datum in data)
            {
                sb.AppendLine($"{registryView} -> {datum.DisplayName} {datum.QuietUninstallString}  {datum.UninstallString}");
            }
            log.SetLog(sb.ToString());

            RegisteryInfoItem result = null;

            // With a null or empty SQLVersionInclude the version pattern is ^$, which no non-blank
            // DisplayVersion matches, so the search ends in the name-only fallback.
            result = FilterByCriteriaForDisplayNameAndVersion(data, appInfoItem.SQLDisplayNameInclude, appInfoItem.SQLVersionInclude);
            if (result == null)
            {
                result = FilterByCriteriaForDisplayName(data, appInfoItem.SQLDisplayNameInclude);
                if (result != null)
                {
                    log.SetLog("Not Found DisplayVersion");
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first entry, in registry enumeration order, whose non-blank DisplayName
        /// matches the whole pattern ignoring case; several matches are logged but do not change
        /// which one is chosen.
        /// </summary>
        private RegisteryInfoItem FilterByCriteriaForDisplayName(List<RegisteryInfoItem> data, string displayName)
        {
            string pattern = BuildRegexFromCriteria(displayName);
            Regex nameRegex = new Regex(pattern, RegexOptions.IgnoreCase);
            var properRecords = data.Where(item => !string.IsNullOrWhiteSpace(item.DisplayName) && nameRegex.IsMatch(item.DisplayName)).ToList();

            if (!properRecords.Any())
                return null;

            if (properRecords.Count() > 1)
            {
                log.SetLog("MULTIPLE VALUE FOUND");
                //multiple value found first value will be return
                foreach (var item in properRecords)
                {
                    log.SetLog("Multiple value found for " + item.DisplayName + " First value will be return");
                }

            }

            return properRecords.First();
        }
        /// <summary>
        /// Both patterns have to match; entries without a DisplayName or a DisplayVersion are
        /// skipped.
        /// </summary>
        private RegisteryInfoItem FilterByCriteriaForDisplayNameAndVersion(List<RegisteryInfoItem> data, string displayName, string displayVersion)
        {
            string pattern = BuildRegexFromCriteria(displayName);
            string patternVersion = BuildRegexFromCriteria(displayVersion);
            Regex nameRegex = new Regex(pattern, RegexOptions.IgnoreCase);
            Regex versionRegex = new Regex(patternVersion, RegexOptions.IgnoreCase);

            var properRecords = data.Where(item => !string.IsNullOrWhiteSpace(item.DisplayName)
                                                   && !string.IsNullOrWhiteSpace(item.DisplayVersion)
                                                   && nameRegex.IsMatch(item.DisplayName)
                                                   && versionRegex.IsMatch(item.DisplayVersion)).ToList();

            if (!properRecords.Any())
                return null;

            if (properRecords.Count() > 1)
            {
                log.SetLog("MULTIPLE VALUE FOUND");
                //multiple value found first value will be return
                foreach (var item in properRecords)
                {
                    log.SetLog("Multiple value found for " + item.DisplayName + "###" + item.DisplayVersion + " First value will be return");
                }

            }

            return properRecords.First();
        }

        /// <summary>
        /// Turns a SQL LIKE pattern into an anchored regex. The criteria is regex-escaped first, so
        /// only % (any run of characters) and _ (one character) act as wildcards. "Foo%" gives
        /// ^Foo.*$, which matches "Foo Tools 2.1" but not "My Foo"; a null criteria gives ^$.
        /// </summary>
        private string BuildRegexFromCriteria(string criteria)
        {
            string escapedCriteria = Regex.Escape(criteria ?? "").Replace("%", ".*").Replace("_", ".");
            return "^" + escapedCriteria + "$"; // SQL'deki gibi tam eşleşme için
        }

        private bool IsMatch(string DisplayName, string SearchText)
        {
            if (DisplayName.IsNullOrEmpty())
            {
                return false;
            }

            if (SearchText.IsNullOrEmpty())
            {
                return true;
            }

            // % wildcard handling
            var searchTextArr = SearchText.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var regulars = searchTextArr.Where(x => !x.Contains("%") && !x.Contains("~"));
            var startWiths = searchTextArr.Where(x => !x.StartsWith("%") && x.EndsWith("%")).Select(x => x.TrimEnd(new char[] { '%' }));
            var endWiths = searchTextArr.Where(x => x.StartsWith("%") && !x.EndsWith("%")).Select(x => x.TrimStart(new char[] { '%' }));
            var contains = searchTextArr.Where(x => x.StartsWith("%") && x.EndsWith("%")).Select(x => x.TrimStart(new char[] { '%' }).TrimEnd(new char[] { '%' }));
            var excludes = searchTextArr.Where(x => x.StartsWith("~")).Select(x => x.TrimStart(new char[] { '~' }));

            // % sql style wildcard to check part of value
            var displayNameArr = DisplayName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            var isRegular = true;
            if (regulars.Count() > 0)
            {
                isRegular = regulars.Count() == displayNameArr.Count(a => regulars.Any(b => a.ToLowerEng() == b.ToLowerEng()));
            }

            var isStartWith = true;
            if (startWiths.Count() > 0)
            {
                isStartWith = startWiths.Count() == displayNameArr.Count(a => startWiths.Any(b => a.ToLowerEng().StartsWith(b.ToLowerEng())));
            }

            var isEndWith = true;
            if (endWiths.Count() > 0)
            {
                isEndWith = endWiths.Count() == displayNameArr.Count(a => endWiths.Any(b => a.ToLowerEng().EndsWith(b.ToLowerEng())));
            }

            var isContains = true;
            if (contains.Count() > 0)
            {
                isContains = contains.Count() == displayNameArr.Count(a => contains.Any(b => a.ToLowerEng().IndexOf(b.ToLowerEng()) != -1));
            }

            var isNotExcluded = true;
            if (excludes.Count() > 0)
            {
                isNotExcluded = excludes.Count(a => displayNameArr.Any(b => a.ToLowerEng().StartsWith(b.ToLowerEng()))) == 0;
            }

            return isRegular && isStartWith && isEndWith && isContains && isNotExcluded;
        }

        /// <summary>
        /// Builds one RegisteryInfoItem for each subkey of the Uninstall key in the chosen view; a
        /// property whose registry value is absent stays null.
        /// </summary>
        private List<RegisteryInfoItem> InitRegistryUninstallKeys(ref PropertyInfo[] props, RegistryView registryOsType)
        {
            string registryUninstallSubKeyString = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            using var RegistryUninstallKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryOsType);
            using var RegistryUninstallSubKey = RegistryUninstallKey.OpenSubKey(registryUninstallSubKeyString);
            var RegistryUninstallSubKeyNames = RegistryUninstallSubKey.GetSubKeyNames();
            int resultKeyCount = 0;
            List<RegisteryInfoItem> result = new List<RegisteryInfoItem>();
            foreach (string subKeyName in RegistryUninstallSubKeyNames)
            {
                using RegistryKey mSubKey = RegistryUninstallSubKey.OpenSubKey(subKeyName);

                RegisteryInfoItem registeryItem = new RegisteryInfoItem();


                resultKeyCount++;
                foreach (var fi in props)
                {
                    //ID
                    if (fi.Name.ToLowerEng() == "id")
                    {
                        fi.SetValue(registeryItem, resultKeyCount);
                    }
                    else
                    {
                        // The value is looked up by property name, so renaming a RegisteryInfoItem
                        // property means it is no longer filled.
                        var o = mSubKey.GetValue(fi.Name);
                        if (!o.IsNull())
                        {
                            fi.SetValue(registeryItem, o);
                        }
                    }
                }
                result.Add(registeryItem);
            }
            return result;
        }

        /// <summary>
        /// returns first item is result, second value is message which it thrown exception
        /// </summary>
        /// <param name="appInfoItem"></param>
        /// <param name="isStop"></param>
        /// <returns></returns>
        private (bool, string) PreventTheProgramFromRunning(AppInfoItem appInfoItem, bool isStop)
        {
            if (appInfoItem == null)
            {
                return (false, "Null Object Instance");
            }

            try
            {
                foreach (var processName in appInfoItem.ProcessNameList)
                {
                    if (isStop)
                    {
                        if (!Singleton<RegeditHelper>.Instance.StopProcess(processName + ".exe"))
                            log.SetLog("Error - " + processName + ".exe could not be blocked");
                    }
                    else
                    {
                        if (!Singleton<RegeditHelper>.Instance.ContinueProcess(processName + ".exe"))
                            log.SetLog("Error - " + processName + ".exe could not be unblocked");
                    }
                }
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
            return (true, string.Empty);
        }
    }
}
