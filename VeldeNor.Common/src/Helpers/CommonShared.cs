using System.Net;
using System.Threading.Tasks;
using ArkLicense.Model.Items.Abstract.ArkLicense;
using ArkLicense.Model.Items.ArkLicense;
using Common.Common.Generics;
using Common.Common.Helpers;

namespace VeldeNor.Common.Helpers
{
    /// <summary>
    /// Asks the licence server, at the settings' LicenseServerUrl, what this client may do.
    /// </summary>
    public class CommonShared : Singleton<CommonShared>
    {
        /// <summary>
        /// The granted LicenceTypeEnum value, or -1 (no licence type) when nothing is granted.
        /// </summary>
        public async Task<int> LicenseType()
        {
            var package = await GetLicensePackage();
            return package == null ? -1 : package.LicenceType;
        }

        /// <summary>
        /// The package the licence server grants to the registered customer, or null when it refuses
        /// or cannot be reached.
        /// </summary>
        public async Task<LicensePackageItem> GetLicensePackage()
        {
            var settings = Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1;
            if (settings == null)
                return null;
            var request = new CustomersRequestItem
            {
                ProductGuid = VeldeNorCommonConstants.E2PProductGuid,
                ProductVersion = VeldeNorCommonConstants.E2PProductVersion,
                CustomerEmail = settings.RegisterSettings.CustomerEmail.ToDecrypt(),
                CustomerPassword = settings.RegisterSettings.CustomerPassword.ToDecrypt()
            };
            var response = await Singleton<HttpHelper>.Instance.Post(settings.UrlSettings.LicenseServerUrl, Singleton<JsonHelper>.Instance.SerializeObject(request), Singleton<ClientSettingsHelper>.Instance.GetWebProxyFromSettings().Item2);
            if (!response.IsOk || response.StatusCode != HttpStatusCode.OK)
                return null;
            return Singleton<JsonHelper>.Instance.DeserizalizeObject<LicensePackageItem>(response.Data);
        }
    }
}
