/*
 * Wraps CatalogBusiness.Publish for Application entries and fixes the log type when the instance
 * is made. Each call re-reads ClientSettings.json for the WSUS address.
 */
using System.Threading.Tasks;
using Common.Common.Generics;
using VeldeNor.Common.Enums;
using VeldeNor.Common.Helpers;

namespace VeldeNor.Common.Business
{
    /// <summary>
    /// Publishes the catalog's applications to the WSUS server.
    /// </summary>
    public class ApplicationClientUIBusiness
    {
        private readonly CMTraceLogTypeEnum cmtraceLogTypeEnum;

        private ApplicationClientUIBusiness(CMTraceLogTypeEnum cmtraceLogTypeEnum)
        {
            this.cmtraceLogTypeEnum = cmtraceLogTypeEnum;
        }

        /// <summary>An instance that logs under the given log type.</summary>
        public static ApplicationClientUIBusiness Instance(CMTraceLogTypeEnum cmtraceLogTypeEnum)
        {
            // Each call builds a new instance; none is cached.
            return new ApplicationClientUIBusiness(cmtraceLogTypeEnum);
        }

        public Task PublishApplication()
        {
            // No cancellation source is passed, so every Application entry is posted. Settings are
            // read here on each call, so a changed WSUSServerUrl applies at once.
            return Singleton<CatalogBusiness>.Instance.Publish(CatalogKindEnum.Application, Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1.UrlSettings.WSUSServerUrl, cmtraceLogTypeEnum);
        }
    }
}
