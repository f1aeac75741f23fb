namespace VeldeNor.JalteNix.Core.Enums
{
    /// <summary>
    /// Identifies the type of UI confirmation needed.
    /// </summary>
    public enum UIConfirmTypeEnum
    {
        /// <summary>No confirmation needed.</summary>
        None,

        /// <summary>Confirm killing conflicting processes.</summary>
        ProcessKillConfirm,

        /// <summary>Show a message.</summary>
        ShowMessage
    }
}
