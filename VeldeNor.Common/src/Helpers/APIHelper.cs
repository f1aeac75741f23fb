using System.Threading.Tasks;
using ArkLicense.Model.Items.Abstract.ArkLicense;
using Common.Common;
using Common.Common.Generics;
using Common.Common.Helpers;

namespace VeldeNor.Common.Helpers
{
    /// <summary>
    /// Calls the vendor's API at the settings' VendorApiUrl.
    /// </summary>
    public class APIHelper : Singleton<APIHelper>
    {
        /// <summary>
        /// Data of the result is the latest client version, as text.
        /// </summary>
        public Task<ResultItem> GetLatestClientVersion(CustomersRequestItem item)
        {
            var settings = Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1;
            return Singleton<HttpHelper>.Instance.Post(settings.UrlSettings.VendorApiUrl, Singleton<JsonHelper>.Instance.SerializeObject(item), Singleton<ClientSettingsHelper>.Instance.GetWebProxyFromSettings().Item2);
        }
    }
}
