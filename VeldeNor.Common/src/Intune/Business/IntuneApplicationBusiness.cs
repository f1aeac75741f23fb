using System.Threading.Tasks;
using Common.Common.Generics;
using VeldeNor.Common.Business;
using VeldeNor.Common.Enums;
using VeldeNor.Common.Helpers;

namespace VeldeNor.Common.Intune.Business
{
    /// <summary>
    /// Publishes the catalog's applications, or its updates, to the Intune server.
    /// </summary>
    public class IntuneApplicationBusiness
    {
        /// <summary>The log type of the next publishing pass.</summary>
        public CMTraceLogTypeEnum cmtraceLogTypeEnum;

        public IntuneApplicationBusiness(CMTraceLogTypeEnum cmtraceLogTypeEnum)
        {
            this.cmtraceLogTypeEnum = cmtraceLogTypeEnum;
        }

        /// <summary>Publishes the applications, or with isUpdate the updates.</summary>
        public Task PublishApplication(bool isUpdate = false)
        {
            return Singleton<CatalogBusiness>.Instance.Publish(isUpdate ? CatalogKindEnum.Update : CatalogKindEnum.Application, Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1.UrlSettings.IntuneServerUrl, cmtraceLogTypeEnum);
        }
    }
}
