using System;
using VeldeNor.Common.Enums;

namespace VeldeNor.Common.Base
{
    /// <summary>
    /// The client's settings, kept as ClientSettings.json in the settings folder.
    /// </summary>
    public class ClientSettings
    {
        public ScheduleSettings ScheduleSettings { get; set; } = new ScheduleSettings();
        public GeneralSettings GeneralSettings { get; set; } = new GeneralSettings();
        public WSUSSettings WSUSSettings { get; set; } = new WSUSSettings();
        public IntuneSettings IntuneSettings { get; set; } = new IntuneSettings();
        public RegisterSettings RegisterSettings { get; set; } = new RegisterSettings();
        public UrlSettings UrlSettings { get; set; } = new UrlSettings();
    }

    public class ScheduleSettings
    {
        public bool DisableSchedule { get; set; }
        public ScheduleTypeEnum ScheduleType { get; set; } = ScheduleTypeEnum.Daily;
        /// <summary>Deadline of a whole publishing run, in hours.</summary>
        public int GetScheduleProcessTimeoutHour { get; set; } = 2;
        /// <summary>Timeout of the catalog download, in seconds.</summary>
        public int GetPerProcessTimeOutSecond { get; set; } = 600;
        public ScheduleTimeSettings DailySettings { get; set; } = new ScheduleTimeSettings { Hour = "2", Minute = "0", AMPM = "AM" };
        public ScheduleTimeSettings WeeklySettings { get; set; } = new ScheduleTimeSettings { Day = "Sunday", Hour = "2", Minute = "0", AMPM = "AM" };
        /// <summary>Index is a DayAtMonthEnum name, such as "Second".</summary>
        public ScheduleTimeSettings AtSettings { get; set; } = new ScheduleTimeSettings { Index = "First", Day = "Sunday", Hour = "2", Minute = "0", AMPM = "AM" };
        /// <summary>Index is the day of the month.</summary>
        public ScheduleTimeSettings MonthlySettings { get; set; } = new ScheduleTimeSettings { Index = "1", Hour = "2", Minute = "0", AMPM = "AM" };
        public ScheduleTimeSettings HourlySettings { get; set; } = new ScheduleTimeSettings { Hour = "1" };
    }

    /// <summary>
    /// When a schedule is due: Hour is 1 to 12 with AMPM, Day a DayOfWeek name.
    /// </summary>
    public class ScheduleTimeSettings
    {
        public string Index { get; set; }
        public string Day { get; set; }
        public string Hour { get; set; }
        public string Minute { get; set; }
        public string AMPM { get; set; }
    }

    public class GeneralSettings
    {
        public LogSettings LogSettings { get; set; } = new LogSettings();
        public DefenderIntegrationSettings DefenderIntegrationSettings { get; set; } = new DefenderIntegrationSettings();
        public UpdateSettings UpdateSettings { get; set; } = new UpdateSettings();
        public PathSettings PathSettings { get; set; } = new PathSettings();
        public ProxySettings ProxySettings { get; set; } = new ProxySettings();
    }

    public class LogSettings
    {
        public LogTypeEnum LogType { get; set; } = LogTypeEnum.Normal;
    }

    public class DefenderIntegrationSettings
    {
        public bool IsEnabled { get; set; }
    }

    public class UpdateSettings
    {
        public bool isAutoSelfUpdate { get; set; }
    }

    public class PathSettings
    {
        public string DownloadPath { get; set; } = "Download".ToAttachPath(VeldeNorCommonConstants.InstallDir);
    }

    /// <summary>No proxy while Address is empty.</summary>
    public class ProxySettings
    {
        public string Address { get; set; }
    }

    public class WSUSSettings
    {
        public bool StandaloneWSUS { get; set; }
    }

    public class IntuneSettings
    {
        public bool StandaloneIntune { get; set; }
    }

    public class RegisterSettings
    {
        /// <summary>Stored encrypted; read with ToDecrypt.</summary>
        public string CustomerEmail { get; set; }
        /// <summary>Stored encrypted; read with ToDecrypt.</summary>
        public string CustomerPassword { get; set; }
    }

    /// <summary>
    /// Every server the client calls.
    /// </summary>
    public class UrlSettings
    {
        public string VendorApiUrl { get; set; } = "http://127.0.0.1:5080/api/client/latest-version";
        public string LicenseServerUrl { get; set; } = "http://127.0.0.1:5080/api/license";
        public string CatalogUrl { get; set; } = "http://127.0.0.1:5080/files/catalog.json";
        public string WSUSServerUrl { get; set; } = "http://127.0.0.1:5080/wsus/publish";
        public string IntuneServerUrl { get; set; } = "http://127.0.0.1:5080/intune/publish";
        public string DefenderServerUrl { get; set; } = "http://127.0.0.1:5080/defender/publish";
    }

    /// <summary>
    /// What the client last did, kept as LastInfoSettings.json in the settings folder.
    /// </summary>
    public class LastInfoSettings
    {
        public SheduleLast SheduleLast { get; set; } = new SheduleLast();
    }

    public class SheduleLast
    {
        public DateTime LastSynchronization { get; set; }
        public string LastSynchronizationStatus { get; set; }
    }
}
