/*
 * Shows a one-shot dialog chosen by the first argument and reports the result through the exit
 * code: 200 only after the user agrees to end an app's processes, and 0 otherwise, including a
 * refusal, a shown message or a mode no case matches.
 */
using System;
using Common.Common.Generics;
using Common.Common.Helpers;
using VeldeNor.Common.Extensions;
using VeldeNor.JalteNix.Core.Enums;
using VeldeNor.JalteNix.Core.Helpers;
using VeldeNor.JalteNix.Core.Items;

namespace VeldeNor.E2PUI
{
    internal static class Program
    {
        /// <summary>
        /// E2PUI.exe 1 "&lt;AppInfoItem JSON&gt;": asks with the app's ProcessConflictContent whether to
        /// end its processes; on yes ends them and exits 200.
        /// E2PUI.exe 2 "&lt;message&gt;": shows the message.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // With no arguments the mode is None and the text empty, so no case matches and Main
            // returns 0.
            var mode = args.Length > 0 ? (UIConfirmTypeEnum)args[0].ToIntDef(0) : UIConfirmTypeEnum.None;
            var text = args.Length > 1 ? args[1] : string.Empty;
            switch (mode)
            {
                case UIConfirmTypeEnum.ProcessKillConfirm:
                    var appInfoItem = Singleton<JsonHelper>.Instance.DeserizalizeObject<AppInfoItem>(text);
                    if (!Singleton<UIHelper>.Instance.Confirm(appInfoItem.ProcessConflictContent))
                        return 0;
                    // The app's own process-conflict setting from the JSON is replaced by Kill, so
                    // the user's yes decides what CheckProcess does.
                    appInfoItem.ProcessConflictProcessType = ProcessConflictProcessTypeEnum.Kill;
                    Singleton<ProcessHelper>.Instance.CheckProcess(appInfoItem);
                    return 200;
                case UIConfirmTypeEnum.ShowMessage:
                    Singleton<UIHelper>.Instance.ShowInformation("E2PUI", text);
                    break;
            }
            return 0;
        }
    }
}
