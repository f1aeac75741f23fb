/*
 * Job description deserialized from the config JSON and read by RunnerToolBusiness and
 * ProcessHelper; ProcessHelper also serializes it whole into the UI tool's command line.
 */
using VeldeNor.JalteNix.Core.Enums;
using System;
using System.Collections.Generic;

namespace VeldeNor.JalteNix.Core.Items
{
    public class AppInfoItem
    {
        public Guid PackageId { get; set; }
        public string ShadowTitle { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// SQL LIKE-style patterns matched against the Uninstall entries' DisplayName and
        /// DisplayVersion.
        /// </summary>
        public string SQLDisplayNameInclude { get; set; }
        public string SQLVersionInclude { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// Compared as a string: "1" selects the exe branches and "2" the msi branches; other
        /// values run nothing.
        /// </summary>
        public string FileType { get; set; }
        public string ISIP { get; set; }
        public string USIP { get; set; }
        public string RSIP { get; set; }
        public List<string> ProcessNameList { get; set; }
        public ProcessConflictProcessTypeEnum ProcessConflictProcessType { get; set; }
        public string ProcessConflictContent { get; set; }
        public string AppDisplayVersion { get; set; }
        public bool Is64Bit { get; set; }
    }
}
