using System.Diagnostics;
using Common.Common.Generics;

namespace VeldeNor.Common.Helpers
{
    public class VersionHelper : Singleton<VersionHelper>
    {
        /// <summary>
        /// The file version of the file, or null when it is missing or has none.
        /// </summary>
        public string GetVersion(string path)
        {
            return path.IsExists() ? FileVersionInfo.GetVersionInfo(path).FileVersion : null;
        }
    }
}
