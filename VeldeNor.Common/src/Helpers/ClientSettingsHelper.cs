using System;
using System.Net;
using Common.Common.Generics;
using Common.Common.Helpers;
using VeldeNor.Common.Base;

namespace VeldeNor.Common.Helpers
{
    /// <summary>
    /// Reads and writes the settings files under &lt;InstallDir&gt;/Settings.
    /// </summary>
    public class ClientSettingsHelper : Singleton<ClientSettingsHelper>
    {
        public string SettingsPath => "Settings".ToAttachPath(VeldeNorCommonConstants.InstallDir);

        private string ClientSettingsFile => "ClientSettings.json".ToAttachPath(SettingsPath);

        private string LastInfoSettingsFile => "LastInfoSettings.json".ToAttachPath(SettingsPath);

        /// <summary>
        /// Writes the default settings files that are absent, and makes the download folder.
        /// </summary>
        public void InitFiles()
        {
            if (!ClientSettingsFile.IsExists())
                SetClientSettings(new ClientSettings());
            if (!LastInfoSettingsFile.IsExists())
                SetLastInfoSettings(new LastInfoSettings());
            GetClientSettings().Item1?.GeneralSettings.PathSettings.DownloadPath.ToCreateDirectory();
        }

        public (ClientSettings, string) GetClientSettings()
        {
            return Read<ClientSettings>(ClientSettingsFile);
        }

        public (LastInfoSettings, string) GetLastInfoSettings()
        {
            return Read<LastInfoSettings>(LastInfoSettingsFile);
        }

        public void SetClientSettings(ClientSettings settings)
        {
            Singleton<FileHelper>.Instance.WriteToFile(ClientSettingsFile, Singleton<JsonHelper>.Instance.SerializeObject(settings));
        }

        public void SetLastInfoSettings(LastInfoSettings settings)
        {
            Singleton<FileHelper>.Instance.WriteToFile(LastInfoSettingsFile, Singleton<JsonHelper>.Instance.SerializeObject(settings));
        }

        /// <summary>
        /// Item2 is the proxy of the settings, or null when no proxy address is set.
        /// </summary>
        public (bool, IWebProxy) GetWebProxyFromSettings()
        {
            var address = GetClientSettings().Item1?.GeneralSettings.ProxySettings.Address;
            return address.IsNullOrEmpty() ? (false, null) : (true, new WebProxy(address));
        }

        /// <summary>
        /// Item1 is the settings read from the file, or null when it cannot be read; Item2 says why.
        /// </summary>
        private (T, string) Read<T>(string file) where T : class
        {
            try
            {
                return (Singleton<JsonHelper>.Instance.DeserizalizeObject<T>(Singleton<FileHelper>.Instance.ReadAllText(file)), string.Empty);
            }
            catch (Exception ex)
            {
                return (null, ex.Message);
            }
        }
    }
}
