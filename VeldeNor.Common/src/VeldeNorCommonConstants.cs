using System.IO;

namespace VeldeNor.Common
{
    public static class VeldeNorCommonConstants
    {
        public static string E2PProductGuid = "6f1c3a52-8d4e-4b7a-9e21-5c0d7b3f9a10";
        public static string E2PProductVersion = typeof(VeldeNorCommonConstants).Assembly.GetName().Version.ToString();

        /// <summary>
        /// The folder of the running program; its Settings, Logs and Data folders live here.
        /// </summary>
        public static string InstallDir = Path.GetDirectoryName(typeof(VeldeNorCommonConstants).Assembly.Location);
    }
}
