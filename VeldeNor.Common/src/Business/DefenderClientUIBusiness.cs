using System.Threading;
using System.Threading.Tasks;
using Common.Common.Generics;
using VeldeNor.Common.Enums;
using VeldeNor.Common.Helpers;

namespace VeldeNor.Common.Business
{
    /// <summary>
    /// Publishes the catalog's Defender entries to the Defender server.
    /// </summary>
    public class DefenderClientUIBusiness
    {
        private readonly CMTraceLogTypeEnum cmtraceLogTypeEnum;

        private DefenderClientUIBusiness(CMTraceLogTypeEnum cmtraceLogTypeEnum)
        {
            this.cmtraceLogTypeEnum = cmtraceLogTypeEnum;
        }

        /// <summary>An instance that logs under the given log type.</summary>
        public static DefenderClientUIBusiness Instance(CMTraceLogTypeEnum cmtraceLogTypeEnum)
        {
            return new DefenderClientUIBusiness(cmtraceLogTypeEnum);
        }

        /// <summary>Stops between entries once cts is cancelled.</summary>
        public Task Publish(CancellationTokenSource cts)
        {
            return Singleton<CatalogBusiness>.Instance.Publish(CatalogKindEnum.Defender, Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1.UrlSettings.DefenderServerUrl, cmtraceLogTypeEnum, cts);
        }
    }
}
