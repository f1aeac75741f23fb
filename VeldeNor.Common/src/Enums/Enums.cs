namespace VeldeNor.Common.Enums
{
    public enum LogTypeEnum
    {
        Normal,
        Verbose
    }

    public enum ScheduleTypeEnum
    {
        Daily,
        Weekly,
        At,
        Monthly,
        Hourly
    }

    /// <summary>
    /// The week of the month of an At schedule; the value is the n of DateTime.NthDayOf.
    /// </summary>
    public enum DayAtMonthEnum
    {
        First = 1,
        Second = 2,
        Third = 3,
        Fourth = 4,
        Last = 5
    }

    public enum LicenceTypeEnum
    {
        Demo = 1,
        Advance = 2,
        Essential = 3,
        Standard = 4,
        Enterprise = 5
    }

    /// <summary>
    /// Which publishing step takes a catalog entry.
    /// </summary>
    public enum CatalogKindEnum
    {
        Update,
        Application,
        Defender
    }
}
