namespace VeldeNor.Client.SelfUpdate.Base
{
    /// <summary>
    /// The self-updater's settings, kept as SelfUpdateSettings.json in the settings folder.
    /// </summary>
    public class SelfUpdateSettings
    {
        /// <summary>The product's Windows service, stopped during the update.</summary>
        public string ProductServiceName { get; set; } = "WelveTra";
        /// <summary>The product's processes, killed before the update.</summary>
        public string ProductProcessByName { get; set; } = "VeldeNor.Client";
        public string ClientDownloadUrl { get; set; } = "http://127.0.0.1:5080/files/VeldeNorSetup.exe";
        /// <summary>The setup's file name in the download folder.</summary>
        public string SetupLocalFileName { get; set; } = "VeldeNorSetup.exe";
    }
}
