/*
 * Tests VeldeNorService under mono-service and in this process. It reaches the private
 * OnElapsedTime and PublishCatalog and the static isPublishingCatalog flag through reflection. At
 * builds schedule times from the current time so that a tick is due, and NowWithinMinute keeps
 * that tick in the same minute. Results come from the Intune log, the publish cache flags and the
 * download folder. HTTP servers on free ports answer with a non-licence body or with delayed
 * catalog downloads. Because isPublishingCatalog is static, tests that start a run first wait
 * until it is false again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Common.Common.Generics;
using Common.Common.Helpers;
using Common.Common.Models;
using Common.Common.Enumerations;
using VeldeNor.Client.Service;
using VeldeNor.Common.Base;
using VeldeNor.Common.Enums;
using VeldeNor.Common.Helpers;
using Xunit;

namespace VeldeNor.Tests
{
    [Collection("Programs")]
    public class ServiceTests
    {
        /// <summary>
        /// Private timer handler; Tick calls it as if the timer had fired.
        /// </summary>
        private static readonly MethodInfo OnElapsedTime = typeof(VeldeNorService).GetMethod("OnElapsedTime", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Static, so its value is shared by every VeldeNorService made in this process.
        /// </summary>
        private static readonly FieldInfo IsPublishingCatalog = typeof(VeldeNorService).GetField("isPublishingCatalog", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly MethodInfo PublishCatalog = typeof(VeldeNorService).GetMethod("PublishCatalog", BindingFlags.Instance | BindingFlags.NonPublic);

        private static string IntuneLog => TestEnvironment.Log(CMTraceLogTypeEnum.Intune);

        /// <summary>
        /// A tick of the service's timer, on a thread-pool thread as System.Timers.Timer raises it: the
        /// publishing run blocks on the licence call, which a test thread's synchronization context could hold up.
        /// </summary>
        private static void Tick(VeldeNorService service)
        {
            // Null sender and event arguments. Wait returns when the handler returns, and the
            // tests then wait on log lines for publishing that may still be running.
            Task.Run(() => OnElapsedTime.Invoke(service, new object[] { null, null })).Wait();
        }

        private static Task<bool> Publish()
        {
            // Invoked on a new instance with one null argument; the Task<bool> it returns is the
            // run's result.
            return Task.Run(() => (Task<bool>)PublishCatalog.Invoke(new VeldeNorService(), new object[] { null }));
        }

        /// <summary>A schedule time (Hour 1-12 with AMPM) for the given time's hour and minute.</summary>
        private static ScheduleTimeSettings At(DateTime time, string day = null, string index = null)
        {
            // Hour 13 gives "1" PM and hour 12 gives "12" PM. Hour 0 fails the Hour > 0 test and
            // gives "0" AM, not "12".
            var hour = time.Hour % 12 == 0 && time.Hour > 0 ? 12 : time.Hour % 12;
            return new ScheduleTimeSettings { Hour = hour.ToString(), Minute = time.Minute.ToString(), AMPM = time.Hour >= 12 ? "PM" : "AM", Day = day, Index = index };
        }

        private static DateTime NowWithinMinute()
        {
            // Late in a minute, sleeps into the next one; at second 55 it sleeps (61 - 55) = 6
            // seconds, reaching about second 1. The schedule and its ticks then fall in the same
            // minute.
            if (DateTime.Now.Second > 50)
                Thread.Sleep((61 - DateTime.Now.Second) * 1000);
            return DateTime.Now;
        }

        [Fact]
        public void StartAndStopUnderMonoService()
        {
            TestEnvironment.ResetSettings();
            // With no Settings folder, the service must create defaults: status "-" and a Daily
            // schedule.
            Directory.Delete(Path.Combine(TestEnvironment.InstallDir, "Settings"), true);
            var lockFile = Path.Combine(TestEnvironment.InstallDir, "service.lock");
            File.Delete(lockFile);
            // The launcher exits once the service runs in the background, and the lock file holds
            // the service's process id.
            TestEnvironment.Start("mono-service", $"-l:\"{lockFile}\" VeldeNor.Client.Service.exe").WaitForExit();
            TestEnvironment.WaitFor(() => IntuneLog.Contains("Service is started"));
            Assert.Equal("-", Singleton<ClientSettingsHelper>.Instance.GetLastInfoSettings().Item1.SheduleLast.LastSynchronizationStatus);
            Assert.Equal(ScheduleTypeEnum.Daily, Singleton<ClientSettingsHelper>.Instance.GetClientSettings().Item1.ScheduleSettings.ScheduleType);
            // Killing that process id stops the service, which logs its stop line.
            TestEnvironment.Output("kill", File.ReadAllText(lockFile).Trim());
            TestEnvironment.WaitFor(() => IntuneLog.Contains("Service is stopped"));
        }

        [Fact]
        public void NoLogLineIsLostWhileAViewerReadsTheLog()
        {
            TestEnvironment.ResetSettings();
            var done = new ManualResetEventSlim();
            // A reader opens and reads the log over and over while this thread writes to it.
            var viewer = Task.Run(() =>
            {
                while (!done.IsSet)
                    Assert.NotNull(IntuneLog);
            });
            for (var i = 0; i < 2000; i++)
                Singleton<LogHelper>.Instance.ToCMLog(null, false, CMTraceLogTypeEnum.Intune, "line " + i, "Test", null, LogSeverityEnum.Info);
            done.Set();
            viewer.Wait();
            // Each entry contains "]LOG]!>" once, so a count of 2000 means no write was lost.
            Assert.Equal(2000, TestEnvironment.Count(IntuneLog, "]LOG]!>"));
        }

        [Theory]
        [InlineData(ScheduleTypeEnum.Daily)]
        [InlineData(ScheduleTypeEnum.Weekly)]
        [InlineData(ScheduleTypeEnum.At)]
        [InlineData(ScheduleTypeEnum.Monthly)]
        [InlineData(ScheduleTypeEnum.Hourly)]
        public void DueScheduleRunsOncePerMinuteAndResetsTheCacheFlags(ScheduleTypeEnum type)
        {
            // A run that another test started must be over, or this one would find publishing in progress.
            TestEnvironment.WaitFor(() => !(bool)IsPublishingCatalog.GetValue(null));
            var now = NowWithinMinute();
            // The week of the month from 1 to 5: day 15 gives (14 / 7) + 1 = 3, and day 29 gives
            // 5.
            var week = ((DayAtMonthEnum)((now.Day - 1) / 7 + 1)).ToString();
            TestEnvironment.ResetSettings(s =>
            {
                s.ScheduleSettings.ScheduleType = type;
                // Every schedule kind is set to now, so whichever type the theory picks is due on
                // this tick.
                s.ScheduleSettings.DailySettings = At(now);
                s.ScheduleSettings.WeeklySettings = At(now, now.DayOfWeek.ToString());
                s.ScheduleSettings.AtSettings = At(now, now.DayOfWeek.ToString(), week);
                s.ScheduleSettings.MonthlySettings = At(now, null, now.Day.ToString());
                s.ScheduleSettings.HourlySettings = new ScheduleTimeSettings { Hour = "0" };
            });
            // Both publish flags start as true, so the run must be seen setting them to false.
            new CachedItem<bool>("IsRunUpdatePublish", true, CacheDurationEnum.Today);
            new CachedItem<bool>("IsRunApplicationPublish", true, CacheDurationEnum.Today);
            var service = new VeldeNorService();
            Tick(service);
            TestEnvironment.WaitFor(() => IntuneLog.Contains("Catalog  Download Completed"), state: () => IntuneLog);
            TestEnvironment.WaitFor(() => !CacheHelper.Get<bool>("IsRunUpdatePublish") && !CacheHelper.Get<bool>("IsRunApplicationPublish"));
            // The keys are still there, with false as their value.
            Assert.True(CacheHelper.HasKey("IsRunUpdatePublish") && CacheHelper.HasKey("IsRunApplicationPublish"));
            // A second tick in the same minute must not run the schedule again: each line is
            // counted once.
            Tick(service);
            Thread.Sleep(1000);
            Assert.Equal(1, TestEnvironment.Count(IntuneLog, $"{type} schedule executed"));
            Assert.Equal(1, TestEnvironment.Count(IntuneLog, "Catalog publishing has been started"));
        }

        [Fact]
        public void ScheduleNotDueDisabledOrWithABadDayDoesNotRun()
        {
            var now = NowWithinMinute();
            // A different week index: with w = (Day - 1) / 7 the current index is w + 1 and this
            // gives w % 4 + 2. For example, w = 4 (current 5) gives 2.
            var otherWeek = ((DayAtMonthEnum)((now.Day - 1) / 7 % 4 + 2)).ToString();
            var cases = new (Action<ScheduleSettings> change, string logged)[]
            {
                (s => { s.ScheduleType = ScheduleTypeEnum.At; s.AtSettings = At(now, now.DayOfWeek.ToString(), otherWeek); }, null),
                (s => s.DailySettings = At(now.AddHours(1)), null),
                (s => { s.DisableSchedule = true; s.DailySettings = At(now); }, "Schedule disabled on settings"),
                (s => { s.ScheduleType = ScheduleTypeEnum.Weekly; s.WeeklySettings = At(now, "Funday"); }, "Exception:Requested value 'Funday' was not found.")
            };
            // For each case: a schedule at the wrong week, an hour ahead, disabled, or with a day
            // name that does not parse.
            foreach (var (change, logged) in cases)
            {
                TestEnvironment.ResetSettings(s => change(s.ScheduleSettings));
                Tick(new VeldeNorService());
                Assert.DoesNotContain("schedule executed", IntuneLog);
                // For cases with no expected line, Contains("") always passes.
                Assert.Contains(logged ?? "", IntuneLog);
            }
        }

        [Fact]
        public void TwelveAmIsMidnightUnderMonoService()
        {
            // Daily at 12:00 AM, which must run at hour 0.
            TestEnvironment.ResetSettings(s => s.ScheduleSettings.DailySettings = new ScheduleTimeSettings { Hour = "12", Minute = "0", AMPM = "AM" });
            var lockFile = Path.Combine(TestEnvironment.InstallDir, "service.lock");
            File.Delete(lockFile);
            // The service's clock starts at midnight; its first tick comes 17 seconds later. faketime
            // stays while the service runs.
            var faketime = TestEnvironment.Start("faketime", $"\"{DateTime.Today:yyyy-MM-dd} 00:00:00\" mono-service -l:\"{lockFile}\" VeldeNor.Client.Service.exe");
            try
            {
                // Waits up to 40 seconds; "h:0 m:0" shows that 12 AM was taken as hour 0.
                TestEnvironment.WaitFor(() => IntuneLog.Contains("Daily schedule executed h:0 m:0"), 40, () => IntuneLog);
            }
            finally
            {
                // The lock file may not be written yet when the wait above fails early.
                TestEnvironment.WaitFor(() => File.Exists(lockFile));
                TestEnvironment.Output("kill", File.ReadAllText(lockFile).Trim());
                TestEnvironment.WaitFor(() => IntuneLog.Contains("Service is stopped"));
                // Ends the faketime process once the service has stopped.
                TestEnvironment.Stop(faketime);
            }
        }

        [Fact]
        public void RunWhoseLicenceLookupFailsLeavesTheNextRunFree()
        {
            TestEnvironment.WaitFor(() => !(bool)IsPublishingCatalog.GetValue(null));
            var now = NowWithinMinute();
            var port = TestEnvironment.FreePort();
            var server = TestEnvironment.StartHttpServer(port, context =>
            {
                // Every request gets this plain text instead of a licence.
                var answer = System.Text.Encoding.UTF8.GetBytes("not a licence");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
            });
            try
            {
                TestEnvironment.ResetSettings(s =>
                {
                    s.UrlSettings.LicenseServerUrl = $"http://127.0.0.1:{port}/license";
                    s.ScheduleSettings.DailySettings = At(now);
                });
                Tick(new VeldeNorService());
                // The failed licence lookup is logged as an exception.
                TestEnvironment.WaitFor(() => IntuneLog.Contains("Exception:"), state: () => IntuneLog);
                // The flag is false again, so a later run is not seen as already publishing.
                Assert.False((bool)IsPublishingCatalog.GetValue(null));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public async Task RefusedLicenceRunsOnlyTheCatalogDownload()
        {
            // With the default URLs, the run returns true and copies catalog.json unchanged into
            // the download path. It logs no "Publishing Started" and writes no WSUS publish log.
            var settings = TestEnvironment.ResetSettings();
            var wsusLog = Path.Combine(TestEnvironment.VendorFolder, "published-wsus.log");
            // Deleted first, so its absence shows that nothing was published in this run.
            File.Delete(wsusLog);
            Assert.True(await Publish());
            Assert.Equal(File.ReadAllText(Path.Combine(TestEnvironment.VendorFolder, "catalog.json")), File.ReadAllText(Path.Combine(settings.GeneralSettings.PathSettings.DownloadPath, "catalog.json")));
            Assert.Contains("Catalog  Download Completed", IntuneLog);
            Assert.DoesNotContain("Publishing Started", IntuneLog);
            Assert.False(File.Exists(wsusLog));
        }

        [Fact]
        public async Task DownloadPastThePerProcessTimeoutIsLoggedAsStopped()
        {
            var port = TestEnvironment.FreePort();
            var requests = 0;
            var server = TestEnvironment.StartHttpServer(port, context =>
            {
                // Only the first request to this server is answered at once; each later one waits
                // 4 seconds, longer than the 1 second per-process timeout.
                if (Interlocked.Increment(ref requests) > 1)
                    Thread.Sleep(4000);
                context.Response.OutputStream.Write(new byte[] { 91, 93 }, 0, 2);
            });
            try
            {
                TestEnvironment.ResetSettings(s =>
                {
                    s.UrlSettings.CatalogUrl = $"http://127.0.0.1:{port}/catalog.json";
                    s.ScheduleSettings.GetPerProcessTimeOutSecond = 1;
                });
                await Publish();
                // The run logs that DownloadCatalog stopped at the timeout and still reports the
                // catalog download as completed.
                Assert.Contains("DownloadCatalog stopped.", IntuneLog);
                Assert.Contains("Catalog  Download Completed", IntuneLog);
                // The download goes on past the timeout; it ends before the next test clears the logs.
                TestEnvironment.WaitFor(() => TestEnvironment.Log(CMTraceLogTypeEnum.Catalog).Contains("Catalog download"));
            }
            finally
            {
                // Stops the listener; the wait above has already let the delayed download finish.
                server.Stop();
            }
        }
    }
}
