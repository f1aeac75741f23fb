/*
 * Shared file names: UIToolName is launched, and UIToolNameWithoutExtention is matched against
 * running process names.
 */
namespace VeldeNor.JalteNix.Core.Constants
{
    public static class CoreConstant
    {
        public static string UIToolName = "E2PUI.exe";
        public static string UIToolNameWithoutExtention = "e2pui";
        public static string LogFileName = "QUADARIOLog.log";
    }
}
