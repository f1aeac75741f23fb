namespace VeldeNor.JalteNix.Core.Enums
{
    /// <summary>
    /// Defines the response strategy type when a process conflict is detected.
    /// </summary>
    public enum ProcessConflictProcessTypeEnum
    {
        /// <summary>
        /// Kill conflicting processes without prompting the user.
        /// </summary>
        Kill,

        /// <summary>
        /// Ask the user before killing.
        /// </summary>
        Confirm,

        /// <summary>
        /// Do nothing.
        /// </summary>
        None
    }
}
