using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Common.Common.Generics;
using Common.Common.Helpers;
using VeldeNor.Common.Enums;
using VeldeNor.Common.Helpers;
using VeldeNor.Common.Items;

namespace VeldeNor.Common.Business
{
    /// <summary>
    /// Downloads the catalog and publishes its entries to the servers of the settings.
    /// </summary>
    public class CatalogBusiness : Singleton<CatalogBusiness>
    {
        public const string CatalogFileName = "catalog.json";

        /// <summary>
        /// Where DownloadCatalog saves the catalog: the download folder of the settings.
        /// </summary>
        public string CatalogFilePath => CatalogFileName.ToAttachPath(Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1.GeneralSettings.PathSettings.DownloadPath);

        /// <summary>
        /// Downloads the catalog from the settings' CatalogUrl into the download folder, through
        /// webClient, or a new one with the settings' proxy when it is null.
        /// </summary>
        public async Task<(bool result, string message, string filePath)> DownloadCatalog(WebClient webClient)
        {
            var settings = Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1;
            var downloadPath = settings.GeneralSettings.PathSettings.DownloadPath;
            downloadPath.ToCreateDirectory();
            webClient = webClient ?? new WebClient { Proxy = Singleton<ClientSettingsHelper>.Instance.GetWebProxyFromSettings().Item2 };
            var result = await Singleton<HttpHelper>.Instance.DownloadFile(settings.UrlSettings.CatalogUrl, CatalogFileName, downloadPath, webClient);
            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Catalog, result.result ? $"Catalog downloaded to {result.filePath}" : $"Catalog download failed: {result.message}", "Catalog", settings, result.result ? LogSeverityEnum.Info : LogSeverityEnum.Error);
            return result;
        }

        /// <summary>
        /// Publishes the catalog's update entries to the WSUS server.
        /// </summary>
        public Task PublishCatalogV2()
        {
            return Publish(CatalogKindEnum.Update, Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1.UrlSettings.WSUSServerUrl, CMTraceLogTypeEnum.Catalog);
        }

        /// <summary>
        /// Posts each catalog entry of the kind, as JSON, to the server at url, logging under
        /// logType; stops between entries once cts is cancelled.
        /// </summary>
        public async Task Publish(CatalogKindEnum kind, string url, CMTraceLogTypeEnum logType, CancellationTokenSource cts = null)
        {
            var settings = Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1;
            var proxy = Singleton<ClientSettingsHelper>.Instance.GetWebProxyFromSettings().Item2;
            var entries = Singleton<JsonHelper>.Instance.DeserizalizeObject<List<CatalogItem>>(Singleton<FileHelper>.Instance.ReadAllText(CatalogFilePath)) ?? new List<CatalogItem>();
            foreach (var entry in entries.Where(x => x.Kind == kind))
            {
                if (cts != null && cts.IsCancellationRequested)
                {
                    Singleton<LogHelper>.Instance.ToCMLog(null, false, logType, $"{kind} publishing cancelled", "Publish", settings, LogSeverityEnum.Warning);
                    return;
                }
                var response = await Singleton<HttpHelper>.Instance.Post(url, Singleton<JsonHelper>.Instance.SerializeObject(entry), proxy);
                var isPublished = response.IsOk && response.StatusCode == HttpStatusCode.OK;
                Singleton<LogHelper>.Instance.ToCMLog(null, false, logType, isPublished ? $"{kind} {entry.Name} {entry.Version} published" : $"{kind} {entry.Name} {entry.Version} not published: {response.StatusCode} {response.Message}", "Publish", settings, isPublished ? LogSeverityEnum.Info : LogSeverityEnum.Error);
            }
        }
    }
}
