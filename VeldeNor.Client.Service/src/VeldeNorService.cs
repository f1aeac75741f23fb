/*
 * Runs as a Windows service that wakes every 17 seconds, reloads the client settings and, when the
 * configured schedule is due, runs one catalog publish. OnStart prepares the settings files,
 * records a sync time and starts the timer. OnElapsedTime matches the current local time against a
 * daily, weekly, "At", monthly or hourly schedule. A list of per-minute keys makes each due minute
 * fire once, and a static flag stops a second publish from starting while one is still awaited.
 * PublishCatalog asks WillPublish which stages the licence and settings allow, then runs them in a
 * fixed order, checking for cancellation between stages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Common.Common.Enumerations;
using Common.Common.Generics;
using Common.Common.Models;
using VeldeNor.Common.Base;
using VeldeNor.Common.Business;
using VeldeNor.Common.Enums;
using VeldeNor.Common.Extensions;
using VeldeNor.Common.Helpers;
using VeldeNor.Common.Intune.Business;
using VeldeNor.Common.Items;

namespace VeldeNor.Client.Service
{
    /// <summary>
    /// Holds the schedule state between timer ticks; all fields below are shared by every tick.
    /// </summary>
    public class VeldeNorService : ServiceBase
    {
        /// <summary>
        /// Replaced with a fresh read on every tick and at start; may still be null when logging if
        /// the first read in OnStart threw.
        /// </summary>
        private ClientSettings settings;
        /// <summary>
        /// Raises Elapsed on a thread-pool thread, so a new tick can run while an earlier tick is
        /// still awaiting a publish.
        /// </summary>
        private readonly System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Keys of the form year-month-day-hour-minute (unpadded, e.g. a 14:07 tick ends in
        /// "-14-7") for minutes that have already fired. Several ticks fall inside one minute, so
        /// without this list a due minute would trigger more than once.
        /// </summary>
        private readonly List<string> flags = new List<string>();
        /// <summary>
        /// Seconds counted toward the hourly schedule; every non-hourly case sets it back to 0, so
        /// switching to hourly starts the count from zero.
        /// </summary>
        private int totalSecond;
        /// <summary>
        /// Cache keys written with false after each publish that completes without throwing.
        /// </summary>
        private readonly string cacheKeyUpdate = "IsRunUpdatePublish";
        private readonly string cacheKeyApp = "IsRunApplicationPublish";
        /// <summary>
        /// Static, so it is shared by every instance of the service. It is set before a publish is
        /// awaited and cleared in a finally. A tick that finds it set skips publishing for that due
        /// minute and does not retry it.
        /// </summary>
        private static volatile bool isPublishingCatalog = false;

        /// <summary>
        /// Replaced on every tick; a running publish keeps the source it was given as an argument,
        /// so a later tick's replacement does not reach it.
        /// </summary>
        private CancellationTokenSource cts;

        private IContainer components;

        public VeldeNorService()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Startup work runs inside try so that a failure there cannot stop the timer from being
        /// wired up in finally.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Runs before the settings are read, since the read below depends on the files it
                // prepares.
                Singleton<ClientSettingsHelper>.Instance.InitFiles();
                this.settings = Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1;

                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, $"[InteractiveMod:{Environment.UserInteractive}] Service is started", "OnStart", settings, LogSeverityEnum.Info);

                // Item1 is the settings object from the returned tuple; the last-sync time and a
                // "-" status are written back so the stored info reflects this start.
                var info = Singleton<ClientSettingsHelper>.Instance.GetLastInfoSettings().Item1;

                info.SheduleLast.LastSynchronization = DateTime.Now;
                info.SheduleLast.LastSynchronizationStatus = "-";

                Singleton<ClientSettingsHelper>.Instance.SetLastInfoSettings(info);
            }
            catch (Exception ex)
            {
                // If anything above throws, this log line is its only trace; the timer still starts,
                // and every tick reads the settings anew.
                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, ex.Message, "OnStart", settings, LogSeverityEnum.Info);
            }
            finally
            {
                // Placed in finally so that scheduling begins even when settings or info could not
                // be loaded; each tick then retries the reads itself.
                this.timer.Elapsed += new ElapsedEventHandler(OnElapsedTime);
                // 17000 ms gives three or four ticks in each minute (60 / 17 ≈ 3.5), enough for
                // the minute-matching schedules to see every minute at least once.
                this.timer.Interval = 17000;
                this.timer.Enabled = true;
            }
        }

        /// <summary>
        /// Only writes a log entry; settings is whatever the last tick or OnStart read.
        /// </summary>
        protected override void OnStop()
        {
            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Service is stopped", "OnStop", settings, LogSeverityEnum.Info);
        }

        /// <summary>
        /// Being async void, the handler returns to the timer at its first unfinished await. The
        /// timer keeps ticking during a long publish, and exceptions must be caught here because no
        /// caller can observe them.
        /// </summary>
        private async void OnElapsedTime(object source, ElapsedEventArgs e)
        {
            try
            {
                // A new source for each tick; it is passed into PublishCatalog and the timeout
                // wrapper of this tick only.
                this.cts = new CancellationTokenSource();
                this.settings = Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1;

                // The overall publish deadline, in whole hours; for example a value of 3 gives
                // 03:00:00.
                var scheduleDeadLine = new TimeSpan(this.settings.ScheduleSettings.GetScheduleProcessTimeoutHour, 0, 0);

                // Built from the tick's local time, so all ticks inside the same minute produce
                // the same key.
                var flagKeyTime = $"{DateTime.Now.Year}-{DateTime.Now.Month}-{DateTime.Now.Day}-{DateTime.Now.Hour}-{DateTime.Now.Minute}";

                // With the schedule disabled, every tick only writes a log line and no publish is
                // started.
                if (!this.settings.ScheduleSettings.DisableSchedule)
                {
                    this.settings = Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1;
                    // Each case converts the configured 12-hour time to the 24-hour
                    // DateTime.Now.Hour and fires only when every date and time part matches and
                    // the minute's key is not yet stored.
                    switch (this.settings.ScheduleSettings.ScheduleType)
                    {
                        case ScheduleTypeEnum.Daily:
                            this.totalSecond = 0;
                            int hour = this.settings.ScheduleSettings.DailySettings.Hour.ToIntDef(0);
                            int minute = this.settings.ScheduleSettings.DailySettings.Minute.ToIntDef(0);
                            bool isPM = this.settings.ScheduleSettings.DailySettings.AMPM.ToUpper() == "PM";
                            // A PM hour has 12 added, so "3" PM becomes 15. "12" PM becomes 24 and
                            // is mapped back to 12 below. "12" AM is midnight, 0; other AM hours are
                            // used as entered.
                            hour = isPM ? hour + 12 : hour % 12;
                            // Only a PM hour of 12 can reach 24 here, because AM hours were
                            // reduced mod 12.
                            if (hour == 24)
                            {
                                hour = 12;
                            }

                            // Matches once per day: at the configured hour and minute, the first
                            // tick adds the key and later ticks in that minute find it.
                            if (DateTime.Now.Hour == hour && DateTime.Now.Minute == minute && !this.flags.Contains(flagKeyTime))
                            {
                                // The key is stored before the busy check, so a due minute that
                                // finds a publish already running is consumed without being
                                // retried.
                                this.flags.AddIfNotExists(flagKeyTime);

                                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, $"Daily schedule executed h:{hour} m:{minute} isPM:{isPM}", "Timer", settings, LogSeverityEnum.Info);

                                // Checked after the key is stored; when this is set, the due run
                                // is skipped and only a verbose log records it.
                                if (!isPublishingCatalog)
                                {
                                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Catalog publishing has been started", "Timer", this.settings, LogSeverityEnum.Info);
                                    isPublishingCatalog = true;
                                    try
                                    {
                                        // Awaits the whole publish under the schedule deadline; a
                                        // result whose Item1 is false is logged as a stopped
                                        // publish.
                                        var summary = await this.PublishCatalog(cts).ToTimeoutAfter(scheduleDeadLine, cts);
                                        if (summary.Item1 == false)
                                        {
                                            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publish Catalog stopped.", "Catalog", this.settings, LogSeverityEnum.Warning);
                                        }
                                    }
                                    finally
                                    {
                                        // Reached whether the awaited publish succeeded, failed or
                                        // threw, so the next due schedule may start again.
                                        isPublishingCatalog = false;
                                    }

                                    // Reset cache
                                    new CachedItem<bool>(this.cacheKeyUpdate, false, CacheDurationEnum.Today);
                                    // If the awaited publish throws, the finally above clears the
                                    // busy flag but these cache writes are skipped and the outer
                                    // catch logs the exception.
                                    new CachedItem<bool>(this.cacheKeyApp, false, CacheDurationEnum.Today);
                                }
                                else
                                {
                                    // The skipped run is logged only when the log type is Verbose.
                                    if (this.settings.GeneralSettings.LogSettings.LogType == LogTypeEnum.Verbose)
                                    {
                                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publishing is already in progress", "Catalog", settings, LogSeverityEnum.Warning);
                                    }
                                }
                            }
                            break;
                        // The configured day name is parsed with Enum.Parse. A name that is not a
                        // DayOfWeek member throws, the outer catch logs it, and the whole tick
                        // ends.
                        case ScheduleTypeEnum.Weekly:
                            this.totalSecond = 0;
                            DayOfWeek day = (DayOfWeek)Enum.Parse(typeof(DayOfWeek),
                                this.settings.ScheduleSettings.WeeklySettings.Day);
                            int hourW = this.settings.ScheduleSettings.WeeklySettings.Hour.ToIntDef(0);
                            int minuteW = this.settings.ScheduleSettings.WeeklySettings.Minute.ToIntDef(0);
                            bool isPMW = this.settings.ScheduleSettings.WeeklySettings.AMPM.ToUpper() == "PM";
                            // Same 12-hour to 24-hour conversion as the daily case: 11 PM gives
                            // 23, 12 AM gives 0.
                            hourW = isPMW ? hourW + 12 : hourW % 12;

                            if (hourW == 24)
                            {
                                hourW = 12;
                            }

                            // Fires only on the configured weekday at the configured hour and
                            // minute, once per minute key.
                            if (DateTime.Now.DayOfWeek == day && DateTime.Now.Hour == hourW
                                && DateTime.Now.Minute == minuteW && !this.flags.Contains(flagKeyTime))
                            {
                                this.flags.AddIfNotExists(flagKeyTime);

                                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, $"Weekly schedule executed d:{day} h:{hourW} m:{minuteW} isPM:{isPMW}", "Timer", settings, LogSeverityEnum.Info);

                                if (!isPublishingCatalog)
                                {
                                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Catalog publishing has been started", "Timer", this.settings, LogSeverityEnum.Info);
                                    isPublishingCatalog = true;
                                    try
                                    {
                                        var summary = await this.PublishCatalog(cts).ToTimeoutAfter(scheduleDeadLine, cts);
                                        if (summary.Item1 == false)
                                        {
                                            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publish Catalog stopped.", "Catalog", this.settings, LogSeverityEnum.Warning);
                                        }
                                    }
                                    finally
                                    {
                                        isPublishingCatalog = false;
                                    }

                                    // Reset cache
                                    new CachedItem<bool>(this.cacheKeyUpdate, false, CacheDurationEnum.Today);
                                    new CachedItem<bool>(this.cacheKeyApp, false, CacheDurationEnum.Today);
                                }
                                else
                                {
                                    if (this.settings.GeneralSettings.LogSettings.LogType == LogTypeEnum.Verbose)
                                    {
                                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publishing is already in progress", "Catalog", settings, LogSeverityEnum.Info);
                                    }
                                }
                            }
                            break;
                        // Targets the weekday chosen by the index within the current month, at a
                        // given time.
                        case ScheduleTypeEnum.At:
                            this.totalSecond = 0;

                            // The index name is parsed into DayAtMonthEnum and cast to int. As
                            // with the day name, an unknown name throws and ends the tick in the
                            // outer catch.
                            int index = (int)Enum.Parse(typeof(DayAtMonthEnum),
                                this.settings.ScheduleSettings.AtSettings.Index);
                            DayOfWeek dayAt = (DayOfWeek)Enum.Parse(typeof(DayOfWeek),
                                this.settings.ScheduleSettings.AtSettings.Day);
                            int hourAt = this.settings.ScheduleSettings.AtSettings.Hour.ToIntDef(0);
                            int minuteAt = this.settings.ScheduleSettings.AtSettings.Minute.ToIntDef(0);
                            bool isPMAt = this.settings.ScheduleSettings.AtSettings.AMPM.ToUpper() == "PM";
                            hourAt = isPMAt ? hourAt + 12 : hourAt % 12;

                            if (hourAt == 24)
                            {
                                hourAt = 12;
                            }

                            // Fires when the date returned by NthDayOf for this index and weekday
                            // is today and the weekday, hour, minute and minute key also match.
                            if (DateTime.Now.NthDayOf(index, dayAt).Date == DateTime.Now.Date
                                && DateTime.Now.DayOfWeek == dayAt && DateTime.Now.Hour == hourAt
                                && DateTime.Now.Minute == minuteAt && !this.flags.Contains(flagKeyTime))
                            {
                                this.flags.AddIfNotExists(flagKeyTime);

                                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, $"At schedule executed i:{index} d:{dayAt} h:{hourAt} m:{minuteAt} isPM:{isPMAt}", "Timer", settings, LogSeverityEnum.Info);

                                if (!isPublishingCatalog)
                                {
                                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Catalog publishing has been started", "Timer", this.settings, LogSeverityEnum.Info);
                                    isPublishingCatalog = true;
                                    try
                                    {
                                        var summary = await this.PublishCatalog(cts).ToTimeoutAfter(scheduleDeadLine, cts);
                                        if (summary.Item1 == false)
                                        {
                                            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publish Catalog stoppe.", "Catalog", this.settings, LogSeverityEnum.Warning);
                                        }
                                    }
                                    finally
                                    {
                                        isPublishingCatalog = false;
                                    }

                                    // Reset cache
                                    new CachedItem<bool>(this.cacheKeyUpdate, false, CacheDurationEnum.Today);
                                    new CachedItem<bool>(this.cacheKeyApp, false, CacheDurationEnum.Today);
                                }
                                else
                                {
                                    if (this.settings.GeneralSettings.LogSettings.LogType == LogTypeEnum.Verbose)
                                    {
                                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publishing is already in progress", "Catalog", this.settings, LogSeverityEnum.Info);
                                    }
                                }
                            }
                            break;
                        // Fires on a fixed day number of each month.
                        case ScheduleTypeEnum.Monthly:
                            this.totalSecond = 0;

                            // The configured day number; a value of 0 or below never equals
                            // DateTime.Now.Day, so such a schedule never fires.
                            int dayM = this.settings.ScheduleSettings.MonthlySettings.Index.ToIntDef(0);
                            int hourM = this.settings.ScheduleSettings.MonthlySettings.Hour.ToIntDef(0);
                            int minuteM = this.settings.ScheduleSettings.MonthlySettings.Minute.ToIntDef(0);
                            bool isPMM = this.settings.ScheduleSettings.MonthlySettings.AMPM.ToUpper() == "PM";
                            hourM = isPMM ? hourM + 12 : hourM % 12;
                            if (hourM == 24)
                            {
                                hourM = 12;
                            }

                            // Days beyond the month's length are clamped to its last day, so 31
                            // fires on the 30th of a 30-day month and on the 28th of a non-leap
                            // February.
                            int dayInMonth = DateTime.DaysInMonth(DateTime.Now.Year, DateTime.Now.Month);
                            if (dayM > dayInMonth)
                            {
                                dayM = dayInMonth;
                            }

                            if (DateTime.Now.Day == dayM && DateTime.Now.Hour == hourM
                                && DateTime.Now.Minute == minuteM && !this.flags.Contains(flagKeyTime))
                            {
                                this.flags.AddIfNotExists(flagKeyTime);

                                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, $"Monthly schedule executed d:{dayM} h:{hourM} m:{minuteM} isPM:{isPMM}", "Test", settings, LogSeverityEnum.Info);
                                if (!isPublishingCatalog)
                                {
                                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Catalog publishing has been started", "Timer", this.settings, LogSeverityEnum.Info);
                                    isPublishingCatalog = true;
                                    try
                                    {
                                        var summary = await this.PublishCatalog(cts).ToTimeoutAfter(scheduleDeadLine, cts);
                                        if (summary.Item1 == false)
                                        {
                                            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publish Catalog stopped.", "Catalog", this.settings, LogSeverityEnum.Warning);
                                        }
                                    }
                                    finally
                                    {
                                        isPublishingCatalog = false;
                                    }

                                    // Reset cache
                                    new CachedItem<bool>(this.cacheKeyUpdate, false, CacheDurationEnum.Today);
                                    new CachedItem<bool>(this.cacheKeyApp, false, CacheDurationEnum.Today);
                                }
                                else
                                {
                                    if (this.settings.GeneralSettings.LogSettings.LogType == LogTypeEnum.Verbose)
                                    {
                                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publishing is already in progress", "Catalog", settings, LogSeverityEnum.Info);
                                    }
                                }
                            }
                            break;
                        // Unlike the other cases, this one counts elapsed seconds instead of
                        // matching a clock time, and it does not reset totalSecond on entry.
                        case ScheduleTypeEnum.Hourly:
                            // The number of hours between runs.
                            int hourH = this.settings.ScheduleSettings.HourlySettings.Hour.ToIntDef(1);

                            // Adds the interval in whole seconds, 17 per tick. With hourH = 2 the
                            // threshold is 7200, reached after 424 ticks (424 × 17 = 7208).
                            this.totalSecond += (int)(timer.Interval / 1000);

                            // The minute key also blocks a second run in the same minute, although
                            // the counter reset below already prevents that.
                            if (this.totalSecond >= hourH * 3600 && !this.flags.Contains(flagKeyTime))
                            {
                                this.flags.AddIfNotExists(flagKeyTime);

                                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, $"Hourly schedule executed h:{hourH}", "Timer", settings, LogSeverityEnum.Info);

                                // Reset before the busy check, so a run skipped because a publish
                                // is in progress waits a full period before the next try.
                                this.totalSecond = 0;

                                if (!isPublishingCatalog)
                                {
                                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Catalog publishing has been started", "Timer", this.settings, LogSeverityEnum.Info);
                                    isPublishingCatalog = true;
                                    try
                                    {
                                        var summary = await this.PublishCatalog(cts).ToTimeoutAfter(scheduleDeadLine, cts);
                                        if (summary.Item1 == false)
                                        {
                                            Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publish Catalog stopped.", "Catalog", this.settings, LogSeverityEnum.Warning);
                                        }
                                    }
                                    finally
                                    {
                                        isPublishingCatalog = false;
                                    }

                                    // Reset cache
                                    new CachedItem<bool>(this.cacheKeyUpdate, false, CacheDurationEnum.Today);
                                    new CachedItem<bool>(this.cacheKeyApp, false, CacheDurationEnum.Today);

                                }
                                else
                                {
                                    if (this.settings.GeneralSettings.LogSettings.LogType == LogTypeEnum.Verbose)
                                    {
                                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Publishing is already in progress", "Catalog", this.settings, LogSeverityEnum.Info);
                                    }
                                }
                            }
                            break;
                    }

                    // Bounds the key list: once 1440 keys have been stored, all of them are
                    // removed.
                    if (this.flags.Count >= 1440)
                        this.flags.Clear();
                }
                else
                {
                    // Logged on every tick while the schedule is disabled, about three or four
                    // times per minute.
                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Schedule disabled on settings", "ServiceVerbose", settings, LogSeverityEnum.Info);
                }
            }
            catch (Exception ex)
            {
                // Catches everything thrown in the tick, including parse failures and publish
                // exceptions, so the async void handler never throws to the timer thread.
                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, $"Exception:{ex.Message}/{ex.StackTrace}/{ex.InnerException}/{ex.Data}", "Timer", settings, LogSeverityEnum.Info);
            }
        }

        /// <summary>
        /// Runs one publish in stages: catalog download, update publishing, application publishing,
        /// the IntuneApplicationBusiness application and update passes, then Defender publishing.
        /// It returns false as soon as cancellation is seen between stages. A failure in one of the
        /// last three stages is logged and the stages after it still run. A failure in the download
        /// or update stage jumps to the outer catch and skips the rest.
        /// </summary>
        private async Task<bool> PublishCatalog(CancellationTokenSource ctsPub = null)
        {
            // With no source given, a new one is created that nothing else holds, so the
            // cancellation checks below cannot stop that run.
            ctsPub = ctsPub ?? new CancellationTokenSource();
            bool isSuccess = true;
            var isNotBusy = true;
            bool willPublishUpdate = true;
            bool willPublishApplication = true;
            bool willPublishIntuneApplication = true;
            bool willPublishDefender = true;
            // Called outside the try, so an exception while reading the licence or settings leaves
            // PublishCatalog and reaches the caller's catch.
            this.WillPublish(ref willPublishApplication, ref willPublishIntuneApplication, ref willPublishUpdate, ref willPublishDefender);
            try
            {
                // Cancellation is checked only between stages; a stage that has started runs to
                // its end unless the stage itself observes ctsPub.
                if (ctsPub.IsCancellationRequested)
                {
                    return false;
                }
                if (isNotBusy)
                {
                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Catalog  Download Started", "Service", settings, LogSeverityEnum.Warning);
                    // The per-stage limit in seconds; for example 900 gives 00:15:00.
                    var ts = new TimeSpan(0, 0, this.settings.ScheduleSettings.GetPerProcessTimeOutSecond);
                    // The download is wrapped in its own timeout and is given both a new source
                    // and ctsPub.
                    var resultDownloadCatalog = await Singleton<CatalogBusiness>.Instance.DownloadCatalog(null).ToTimeoutAfter(ts, new CancellationTokenSource(), ctsPub);

                    // A false result only adds a warning; the following stages still run on
                    // whatever catalog is present.
                    if (resultDownloadCatalog.Item1 == false)
                    {
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, $"DownloadCatalog stopped. Per Process Timeout ={this.settings.ScheduleSettings.GetScheduleProcessTimeoutHour}", "Catalog", this.settings, LogSeverityEnum.Warning);
                    }
                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Catalog  Download Completed", "Service", settings, LogSeverityEnum.Warning);
                }
                if (ctsPub.IsCancellationRequested)
                {
                    return false;
                }
                // This stage has no try of its own, so an exception here goes to the outer catch
                // and all later stages are skipped.
                if (willPublishUpdate)
                {
                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Update Publishing Started", "Service", settings, LogSeverityEnum.Warning);
                    await Singleton<CatalogBusiness>.Instance.PublishCatalogV2();
                    Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Update Publishing Completed", "Service", settings, LogSeverityEnum.Warning);
                }

                if (ctsPub.IsCancellationRequested)
                {
                    return false;
                }
                // Has its own try: a failure marks the run unsuccessful but does not stop the
                // stages after it.
                if (willPublishApplication)
                {
                    try
                    {
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Application Publishing Started", "Service", settings, LogSeverityEnum.Warning);
                        await ApplicationClientUIBusiness.Instance(cmtraceLogTypeEnum: CMTraceLogTypeEnum.Catalog).PublishApplication();
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Application Publishing Completed", "Service", settings, LogSeverityEnum.Warning);
                    }
                    catch (Exception ex)
                    {
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, ex.Message + " ---- " + ex.StackTrace, "Service", settings, LogSeverityEnum.Error);
                        isSuccess = false;
                    }
                }

                if (ctsPub.IsCancellationRequested)
                {
                    return false;
                }

                // The same IntuneApplicationBusiness object runs two passes in sequence: first
                // applications, then, with the log type switched, PublishApplication(true).
                if (willPublishIntuneApplication)
                {
                    try
                    {
                        IntuneApplicationBusiness intuneBusiness = new IntuneApplicationBusiness(cmtraceLogTypeEnum: CMTraceLogTypeEnum.IntuneApplication);

                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Intune Application Publishing Started", "Service", settings, LogSeverityEnum.Warning);
                        await intuneBusiness.PublishApplication();
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Intune Application Publishing Completed", "Service", settings, LogSeverityEnum.Warning);
                        // Changed between the two calls so that the second pass logs under the
                        // update log type.
                        intuneBusiness.cmtraceLogTypeEnum = CMTraceLogTypeEnum.IntuneUpdate;

                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Intune Update Publishing Started", "Service", settings, LogSeverityEnum.Warning);
                        await intuneBusiness.PublishApplication(true);
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Intune Update Publishing Completed", "Service", settings, LogSeverityEnum.Warning);
                    }
                    catch (Exception ex)
                    {
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, ex.Message + " ---- " + ex.StackTrace, "Service", settings, LogSeverityEnum.Error);
                        isSuccess = false;
                    }
                }

                if (ctsPub.IsCancellationRequested)
                {
                    return false;
                }

                // Only true when WillPublish enabled it, which happens for the Advance and
                // Enterprise licence types when the Defender integration setting is on.
                if (willPublishDefender)
                {
                    try
                    {
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Defender Publishing Started", "Service", settings, LogSeverityEnum.Warning);
                        // This stage is given ctsPub, so cancellation can reach it after it has
                        // started.
                        await DefenderClientUIBusiness.Instance(cmtraceLogTypeEnum: CMTraceLogTypeEnum.Defender).Publish(ctsPub);
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Defender Publishing Completed", "Service", settings, LogSeverityEnum.Warning);
                    }
                    catch (Exception ex)
                    {
                        Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, ex.Message + " ---- " + ex.StackTrace, "Service/Defender", settings, LogSeverityEnum.Error);
                        isSuccess = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached by exceptions from the download or update stage; the stages that have
                // their own try catch their own exceptions.
                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "Message = " + ex.Message + " StackTrace = " + ex.StackTrace, "Service", settings, LogSeverityEnum.Warning);
                isSuccess = false;
            }

            // True only when no stage failed and no cancellation check returned early.
            return isSuccess;
        }

        /// <summary>
        /// Overwrites all four flags from the licence type and the standalone settings; the values
        /// set by the caller before the call do not matter.
        /// </summary>
        private void WillPublish(ref bool willPublishApplication, ref bool willPublishIntuneApplication, ref bool willPublishUpdate, ref bool willPublishDefender)
        {
            // .Result blocks this thread until the licence lookup completes; the value is matched
            // against the LicenceTypeEnum members cast to int.
            var licenceType = Singleton<CommonShared>.Instance.LicenseType().Result;

            // Loads the settings only if no tick or start has loaded them yet.
            this.settings = this.settings ?? Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1;
            // Cleared first, so every case except Advance and Enterprise leaves Defender
            // publishing off.
            willPublishDefender = false;
            // Update publishing is on for the Demo, Essential and Standard licence types; for
            // Advance and Enterprise it is on unless StandaloneIntune is set. Application
            // publishing is on for Standard, Advance and Enterprise unless a standalone mode is
            // set. The IntuneApplicationBusiness stage is on only for Advance and Enterprise. Any
            // other licence value turns all four off.
            switch (licenceType)
            {
                // Demo, Client Windows OS
                case (int)LicenceTypeEnum.Demo:
                    willPublishUpdate = true;
                    willPublishApplication = false;
                    willPublishIntuneApplication = false;

                    if (this.settings.WSUSSettings.StandaloneWSUS == true) //Just For WSUS
                    {
                        willPublishApplication = false;
                    }


                    break;

                // Advance and Enterprise set the same flags.
                case (int)LicenceTypeEnum.Advance:  // Software Packaging Enterprise
                    willPublishUpdate = true;
                    willPublishApplication = true;
                    willPublishIntuneApplication = true;
                    // StandaloneIntune leaves only the IntuneApplicationBusiness stage (and
                    // Defender, if enabled) active.
                    if (this.settings.IntuneSettings.StandaloneIntune == true) //Just For Intune
                    {
                        willPublishApplication = false;
                        willPublishUpdate = false;
                    }

                    if (this.settings.WSUSSettings.StandaloneWSUS == true) //Just For WSUS
                    {
                        willPublishApplication = false;
                    }

                    // Taken straight from the Defender integration setting; the standalone checks
                    // above do not affect it.
                    willPublishDefender = this.settings.GeneralSettings.DefenderIntegrationSettings.IsEnabled;
                    break;
                case (int)LicenceTypeEnum.Essential:  // Update Publishing Essential for Server
                    willPublishUpdate = true;
                    willPublishApplication = false;
                    willPublishIntuneApplication = false;
                    if (this.settings.WSUSSettings.StandaloneWSUS == true) //Just For WSUS
                    {
                        willPublishApplication = false;
                    }

                    break;
                case (int)LicenceTypeEnum.Standard:  // Software Packaging Essential for Server
                    willPublishUpdate = true;
                    willPublishApplication = true;
                    willPublishIntuneApplication = false;
                    if (this.settings.WSUSSettings.StandaloneWSUS == true) //Just For WSUS
                    {
                        willPublishApplication = false;
                    }

                    break;
                case (int)LicenceTypeEnum.Enterprise: //Software Packaging Enterprise for Server
                    willPublishUpdate = true;
                    willPublishApplication = true;
                    willPublishIntuneApplication = true;
                    if (this.settings.IntuneSettings.StandaloneIntune == true) //Just For Intune
                    {
                        willPublishApplication = false;
                        willPublishUpdate = false;
                    }

                    if (this.settings.WSUSSettings.StandaloneWSUS == true) //Just For WSUS
                    {
                        willPublishApplication = false;
                    }

                    willPublishDefender = this.settings.GeneralSettings.DefenderIntegrationSettings.IsEnabled;
                    break;
                // An unrecognised licence value disables every stage, so the publish only
                // downloads the catalog.
                default:
                    willPublishUpdate = false;
                    willPublishApplication = false;
                    willPublishIntuneApplication = false;
                    break;
            }

        }

        /// <summary>
        /// Disposes the designer container when present, then lets the ServiceBase clean up its own
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the ServiceName the base class uses to identify this service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "WelveTra";
        }
    }
}
