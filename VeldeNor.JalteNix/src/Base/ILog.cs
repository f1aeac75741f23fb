/*
 * Logging contract; RunnerToolBusiness writes its progress and error messages through SetLog.
 */
namespace VeldeNor.JalteNix.Core.Base
{
    public interface ILog
    {
        void SetLog(string Message);
    }
}
