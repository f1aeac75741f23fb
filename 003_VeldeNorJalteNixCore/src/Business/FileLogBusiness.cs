using Common.Common.Generics;
using VeldeNor.Common.Helpers;
using VeldeNor.JalteNix.Core.Base;
using VeldeNor.JalteNix.Core.Constants;

namespace VeldeNor.JalteNix.Core.Business
{
    public class FileLogBusiness : ILog
    {
        public FileLogBusiness()
        {

        }
        public void SetLog(string message)
        { 
            Singleton<LogHelper>.Instance.ToCMLog(LogHelper.CMTraceLogTypeEnum.JalteNix, message, "DT Tool", LogHelper.LogSeverityEnum.Information);
        }
    }
}
