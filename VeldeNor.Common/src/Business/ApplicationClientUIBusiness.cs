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
        private readonly CMTraceLogTypeEnum cmtraceLoglogTypeEnum;

        private ApplicationClientUIBusiness(CMTraceLogTypeEnum cmtraceLoglogTypeEnum)
        {
            this.cmtraceLoglogTypeEnum = cmtraceLoglogTypeEnum;
        }

        /// <summary>An instance that logs under the given log type.</summary>
        public static ApplicationClientUIBusiness Instance(CMTraceLogTypeEnum cmtraceLoglogTypeEnum)
        {
            return new ApplicationClientUIBusiness(cmtraceLoglogTypeEnum);
        }

        public Task PublishApplication()
        {
            return Singleton<CatalogBusiness>.Instance.Publish(CatalogKindEnum.Application, Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1.UrlSettings.WSUSServerUrl, cmtraceLoglogTypeEnum);
        }
    }
}
