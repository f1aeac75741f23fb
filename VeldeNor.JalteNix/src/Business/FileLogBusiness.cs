/*
 * Implements ILog by handing each message to the shared LogHelper singleton's ToCMLog as an
 * Info-severity entry of the JalteNix log type, with no file name given.
 */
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
            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.JalteNix, message, "DT Tool", null, LogSeverityEnum.Info);
        }
    }
}
