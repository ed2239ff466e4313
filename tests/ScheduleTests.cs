/*
 * Tests of the agent's timer scheduler, its schedule manager and its calendar trigger resolvers.
 * The first test runs the full service with policies placed on the server before it starts, and
 * reads the recorded runs back from schedules.plist in the install path. Other tests drive
 * Scheduler and TimerScheduleManager directly and cancel any timers they create. The resolver
 * tests call ResolveNext in UTC with fixed dates, so every expected occurrence can be worked out
 * by hand. Runs written to schedules.plist are removed by ForgetRuns in finally blocks, and
 * LastRun treats an unreadable file as no run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Parameters;
using Elderen.TaskScheduler;
using Elderen.TaskScheduler.Providers;
using Xunit;
using Zendedex.Agent.Common.PropertyLists;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.TaskScheduler;
using Zendedex.Stubs.ManagementServer;

namespace Zendedex.Agent.Tests
{
    public class ScheduleTests
    {
        /// <summary>The sample client command item Remove-SuccessfulBitsUploads.</summary>
        internal static readonly Guid RemoveSuccessfulUploadsId = new Guid("9e8d7c6b-5a4f-4e3d-9c2b-1a0f9e8d7c6b");

        /// <summary>
        /// schedules.plist holds the last run time of each schedule, keyed by the item id as a
        /// string.
        /// </summary>
        private static readonly string SchedulesPList = Path.Combine(AgentEnvironment.InstallPath.FullName, "schedules.plist");

        [Fact]
        public void ScheduledCommandRunsWhenDueAndAtRegistrationAndTheRunsAreRecorded()
        {
            // The host is not in a using statement because the finally block must dispose it
            // before the recorded runs are cleared.
            var host = new AgentTestHost();
            // The due time is 25 seconds ahead and has kind Unspecified, like the boundaries the
            // At helper builds.
            var due = DateTime.SpecifyKind(DateTime.Now.AddSeconds(25), DateTimeKind.Unspecified);
            // Drops the sub-second part; for example 10:15:42.637 becomes 10:15:42.000, so the
            // trigger's start lands on a whole second.
            due = due.AddTicks(-(due.Ticks % TimeSpan.TicksPerSecond));
            // Both policies must be on the server before StartService, because the agent fetches
            // them while it starts.
            var daily = AddPolicy(host, "Schedule test daily", new DailyTrigger { StartBoundary = due, DaysInterval = 1 });
            var atRegistration = AddPolicy(host, "Schedule test at registration", new RegistrationTrigger());
            try
            {
                host.StartService();

                Assert.True(AgentTestHost.WaitFor(() => host.Output.ToString().Contains($"Task \"{daily.Name}\" is scheduled at"), 60), host.Output.ToString());
                // On a slow machine the policy may arrive after it was due; then it runs at once.
                bool scheduledAhead = DateTime.Now < due;
                Assert.True(AgentTestHost.WaitFor(() => LastRun(atRegistration) != null, 20), host.Output.ToString());

                Assert.True(AgentTestHost.WaitFor(() => LastRun(daily) != null, 60), host.Output.ToString());
                var run = LastRun(daily).Value.LocalDateTime;
                // A run may be stamped up to 100 ms before the due time, but no earlier.
                Assert.True(run >= due.AddMilliseconds(-100), $"Run at {run:O}, due at {due:O}.");
                // When the task was scheduled before it fell due, it must run within 10 seconds of
                // the due time; a late catch-up run is exempt.
                Assert.True(!scheduledAhead || run < due.AddSeconds(10), $"Run at {run:O}, due at {due:O}.");
                Assert.True(AgentTestHost.WaitFor(() => host.Output.ToString().Contains(
                    $"Running client command {RemoveSuccessfulUploadsId} for scheduled item {daily.Name} ({daily.ItemId})"), 10), host.Output.ToString());
                string output = host.Output.ToString();
                Assert.Contains($"Running client command {RemoveSuccessfulUploadsId} for scheduled item {atRegistration.Name} ({atRegistration.ItemId})", output);
                Assert.Contains($"Running client command \"Remove-SuccessfulBitsUploads\" ({RemoveSuccessfulUploadsId})", output);
                Assert.DoesNotContain("Error running scheduled item", output);
            }
            finally
            {
                host.Dispose();
                ForgetRuns(daily, atRegistration);
            }
        }

        [Fact]
        public void SchedulerRunsAPastStartAtOnceAndAFutureOneAtItsTime()
        {
            using var past = new ManualResetEventSlim();
            using var future = new ManualResetEventSlim();
            int pastRuns = 0;
            DateTime futureRun = default;
            var start = DateTime.Now;
            // The third argument is passed back to the action as e, so each action sets its own
            // event. The past task starts five hours ago.
            Scheduler.Schedule("schedule-test-past", e => { Interlocked.Increment(ref pastRuns); e.Set(); }, past, start.AddHours(-5));
            Scheduler.Schedule("schedule-test-future", e => { futureRun = DateTime.Now; e.Set(); }, future, start.AddSeconds(1));

            Assert.True(past.Wait(5000));
            Assert.True(future.Wait(5000));
            // Allows 20 ms of slack before the one-second start.
            Assert.True(futureRun >= start.AddMilliseconds(980), $"Ran at {futureRun:O}, due at {start.AddSeconds(1):O}.");
            // After the pause the past task must still have run only once and must be gone from
            // Scheduler.Tasks, so a missed start runs once and is not repeated.
            Thread.Sleep(300);
            Assert.Equal(1, pastRuns);
            Assert.False(Scheduler.Tasks.ContainsKey("schedule-test-past"));
        }

        /// <summary>
        /// A calendar trigger type that no resolver handles.
        /// </summary>
        private sealed class UnsupportedTrigger : Trigger, ICalendarTrigger { }

        [Fact]
        public void ACalendarTriggerTypeWithNoResolverIsSkippedAndTheOthersAreScheduled()
        {
            using var host = new AgentTestHost(withServer: false);
            var job = new RemoteScheduledClientCommandContract { ItemId = Guid.NewGuid(), Name = "Schedule test unsupported",
                Triggers = new List<Trigger> { new UnsupportedTrigger(), new OnceTrigger { StartBoundary = DateTime.Now.AddDays(1) } } };
            // The unsupported trigger must not stop the job from being scheduled; the once trigger
            // a day ahead still gives it a task, which is cancelled so no timer is left behind.
            new TimerScheduleManager().UpdateSchedules(job);
            Assert.True(Scheduler.Tasks.ContainsKey(job.ItemId.ToString()));
            Scheduler.Cancel(job.ItemId.ToString());
        }

        [Fact]
        public void ATimerThatComesBeforeTheOccurrenceRecordsTheRunAtItAndSchedulesTheNextOne()
        {
            using var host = new AgentTestHost(withServer: false);
            // The occurrence is an hour ahead and cut to a whole second, so it can be compared
            // exactly with the recorded run and the next task's start time.
            var due = DateTime.Now.AddHours(1);
            due = due.AddTicks(-(due.Ticks % TimeSpan.TicksPerSecond));
            var job = new RemoteScheduledClientCommandContract { ItemId = Guid.NewGuid(), Name = "Schedule test early timer",
                Triggers = new List<Trigger> { new DailyTrigger { StartBoundary = due, DaysInterval = 1 } } };
            try
            {
                new TimerScheduleManager().UpdateSchedules(job);
                // The timer comes before the occurrence, as one counting whole milliseconds can.
                Scheduler.Tasks[job.ItemId.ToString()].Timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);

                // The early run must record the occurrence itself as the run and schedule the
                // following day's occurrence.
                Assert.True(AgentTestHost.WaitFor(() => Scheduler.Tasks.TryGetValue(job.ItemId.ToString(), out var next) && next.StartTime == due.AddDays(1), 10),
                    host.Output.ToString());
                // Read only after the run is recorded: a read while the run is written makes the write fail.
                Assert.Equal(due, LastRun(job)?.LocalDateTime);
            }
            finally
            {
                Scheduler.Cancel(job.ItemId.ToString());
                ForgetRuns(job);
            }
        }

        [Fact]
        public void RunsOfManyJobsAtOnceAreAllRecorded()
        {
            var manager = new TimerScheduleManager();
            // Sixteen jobs written by up to eight threads at once all share the same
            // schedules.plist.
            var jobs = Enumerable.Range(0, 16).Select(i => new RemoteScheduledClientCommandContract { ItemId = Guid.NewGuid() }).ToList();
            var now = DateTimeOffset.Now;
            try
            {
                Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = 8 }, job => manager.RecordRun(job, now));
                // Times are compared in whole Unix seconds, so only the second of each stored run
                // has to match.
                Assert.All(jobs, job => Assert.Equal(now.ToUnixTimeSeconds(), LastRun(job)?.ToUnixTimeSeconds()));
            }
            finally
            {
                ForgetRuns(jobs.ToArray());
            }
        }

        // ---- trigger resolvers (UTC, so no clock changes) ----

        private static DateTime At(int year, int month, int day, int hour = 3) => new DateTime(year, month, day, hour, 0, 0, DateTimeKind.Unspecified);

        private static DateTimeOffset Utc(int year, int month, int day, int hour = 3) => new DateTimeOffset(At(year, month, day, hour), TimeSpan.Zero);

        /// <summary>
        /// Resolves the next occurrence after lastRun in UTC; a null lastRun means the trigger has
        /// never run.
        /// </summary>
        private static DateTimeOffset? Next<T>(ICalendarTriggerResolutionProvider<T> resolver, T trigger, DateTimeOffset? lastRun) where T : ICalendarTrigger =>
            resolver.ResolveNext(trigger, lastRun, TimeZoneInfo.Utc);

        [Fact]
        public void DailyAndOnceTriggersResolveAPastStartThatNeverRanToThatStartThenTheNextOccurrence()
        {
            var daily = new DailyTrigger { StartBoundary = At(2024, 1, 1), DaysInterval = 1 };
            var resolver = new DailyTriggerResolver();
            // With no earlier run, a past start resolves to the start itself and is not skipped
            // forward to today.
            Assert.Equal(Utc(2024, 1, 1), Next(resolver, daily, null));
            // A run on May 10 at 15:00 leads to the next 03:00, May 11; a run on May 9 at 15:00
            // leads to May 10.
            Assert.Equal(Utc(2024, 5, 11), Next(resolver, daily, Utc(2024, 5, 10, 15)));
            Assert.Equal(Utc(2024, 5, 10), Next(resolver, daily, Utc(2024, 5, 9, 15)));

            daily.DaysInterval = 3;
            // Every third day from Jan 1 gives Jan 1, 4, 7, so a run on Jan 4 leads to Jan 7.
            Assert.Equal(Utc(2024, 1, 7), Next(resolver, daily, Utc(2024, 1, 4)));
            daily.EndBoundary = At(2024, 1, 6);
            // With the end boundary on Jan 6, Jan 7 is past the end and nothing is returned.
            Assert.Null(Next(resolver, daily, Utc(2024, 1, 4)));
            // A daily trigger without a start boundary resolves to nothing.
            Assert.Null(Next(resolver, new DailyTrigger { DaysInterval = 1 }, null));

            var once = new OnceTrigger { StartBoundary = At(2024, 1, 1) };
            Assert.Equal(Utc(2024, 1, 1), Next(new OnceTriggerResolver(), once, null));
            // A once trigger that has run after its start has no further occurrence.
            Assert.Null(Next(new OnceTriggerResolver(), once, Utc(2024, 1, 1, 4)));
        }

        [Fact]
        public void WeeklyTriggerRunsOnItsDaysOfEveryNthWeek()
        {
            // 2024-01-07 is a Sunday.
            var weekly = new WeeklyTrigger { StartBoundary = At(2024, 1, 7, 9), WeeksInterval = 2, DaysOfWeek = DaysOfTheWeek.Monday | DaysOfTheWeek.Thursday };
            var resolver = new WeeklyTriggerResolver();
            // The first Monday at or after the Sunday start is Jan 8 and Thursday follows on Jan
            // 11. With an interval of two weeks, the week of Jan 15 is skipped and the next run is
            // Monday Jan 22.
            Assert.Equal(Utc(2024, 1, 8, 9), Next(resolver, weekly, null));
            Assert.Equal(Utc(2024, 1, 11, 9), Next(resolver, weekly, Utc(2024, 1, 8, 9)));
            Assert.Equal(Utc(2024, 1, 22, 9), Next(resolver, weekly, Utc(2024, 1, 11, 9)));
        }

        [Fact]
        public void MonthlyTriggersHandleMonthEndsAndWeeksOfTheMonth()
        {
            var resolver = new MonthlyTriggerResolver();
            var the31st = new MonthlyTrigger { StartBoundary = At(2024, 1, 1), DaysOfMonth = new[] { 31 }, MonthsOfYear = MonthsOfTheYear.AllMonths };
            Assert.Equal(Utc(2024, 1, 31), Next(resolver, the31st, null));
            // February has no 31st, so after Jan 31 the next occurrence is Mar 31.
            Assert.Equal(Utc(2024, 3, 31), Next(resolver, the31st, Utc(2024, 1, 31)));

            var lastDay = new MonthlyTrigger { StartBoundary = At(2024, 1, 1), RunOnLastDayOfMonth = true, MonthsOfYear = MonthsOfTheYear.February };
            // 2024 is a leap year, so its last February day is the 29th; in 2025 it is the 28th.
            Assert.Equal(Utc(2024, 2, 29), Next(resolver, lastDay, null));
            Assert.Equal(Utc(2025, 2, 28), Next(resolver, lastDay, Utc(2024, 2, 29)));

            var dowResolver = new MonthlyDOWTriggerResolver();
            var firstMonday = new MonthlyDOWTrigger { StartBoundary = At(2024, 1, 10), DaysOfWeek = DaysOfTheWeek.Monday, WeeksOfMonth = WhichWeek.FirstWeek, MonthsOfYear = MonthsOfTheYear.AllMonths };
            // January's first Monday, Jan 1, is before the Jan 10 start, so the first occurrence
            // is Feb 5.
            Assert.Equal(Utc(2024, 2, 5), Next(dowResolver, firstMonday, null));
            var lastFriday = new MonthlyDOWTrigger { StartBoundary = At(2024, 1, 1), DaysOfWeek = DaysOfTheWeek.Friday, WeeksOfMonth = WhichWeek.LastWeek, MonthsOfYear = MonthsOfTheYear.February };
            // Feb 29 2024 is a Thursday, so the last Friday of that February is the 23rd.
            Assert.Equal(Utc(2024, 2, 23), Next(dowResolver, lastFriday, null));
        }

        private static RemoteScheduledClientCommandContract AddPolicy(AgentTestHost host, string name, Trigger trigger)
        {
            var policy = new RemoteScheduledClientCommandContract
            {
                ItemId = Guid.NewGuid(),
                Name = name,
                ClientCommandId = RemoveSuccessfulUploadsId,
                InputParameterValues = new ParameterValueCollection(),
                Triggers = new List<Trigger> { trigger }
            };
            // The policy is written to the server's policies folder under its item id, where the
            // agent picks it up on its next policy fetch.
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "policies", policy.ItemId + ".xml"), policy);
            return policy;
        }

        /// <summary>Takes the test jobs out of the install path's schedules.plist again.</summary>
        private static void ForgetRuns(params RemoteScheduledClientCommandContract[] jobs)
        {
            try
            {
                // Opened with true, the list can be changed and saved; each job's key is cleared
                // before a single Save.
                using var plist = PropertyList.Open(SchedulesPList, true);
                foreach (var job in jobs)
                    plist.Clear(job.ItemId.ToString());
                plist.Save();
            }
            catch (IOException)
            {
                // Another test run is writing it; the stale keys are harmless.
            }
        }

        private static DateTimeOffset? LastRun(RemoteScheduledClientCommandContract policy)
        {
            try
            {
                using var plist = PropertyList.Open(SchedulesPList, false);
                // MinValue is the default for a missing key and is turned into null, so null
                // always means no recorded run.
                var run = plist.GetValueForKey(policy.ItemId.ToString(), DateTimeOffset.MinValue);
                return run == DateTimeOffset.MinValue ? null : run;
            }
            catch (Exception)
            {
                // Missing, or being written by the service right now.
                return null;
            }
        }
    }
}
