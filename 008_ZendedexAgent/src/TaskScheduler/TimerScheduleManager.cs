using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Diagnostics;
using Elderen.TaskScheduler;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.PropertyLists;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.Scheduling;
using Zendedex.Agent.Common.TaskScheduler;
using Elderen;
using Unity;

namespace Zendedex.Agent.TaskScheduler
{
    /// <summary>
    /// Keeps each job's calendar run on the shared Scheduler under the job's item id, with
    /// ".premature" and ".expiration" ids for boundary re-evaluations, and hands logon and boot
    /// triggers to the external launcher.
    /// </summary>
    public class TimerScheduleManager : IAgentHosted, IScheduleManager, IScheduleProcessor
    {
        /// <summary>
        /// Last-run times are kept in one file under the install path, keyed by item id, so they
        /// survive a service restart.
        /// </summary>
        private static readonly string ScheduleRunsPList = Path.Combine(AgentEnvironment.InstallPath.FullName, "schedules.plist");
        /// <summary>
        /// Runs and updates of several jobs read and rewrite that one file from different threads.
        /// </summary>
        private static readonly object ScheduleRunsLock = new object();
	    private CancellationTokenSource _tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Keyed by a fresh id per run rather than by item id, so two runs of the same job can be
        /// in flight at once and Stop waits for both.
        /// </summary>
        private ConcurrentDictionary<Guid, Task> _scheduleTasks = new ConcurrentDictionary<Guid, Task>();

        #region IScheduleManager
        /// <summary>
        /// Inspects the provided schedule contract and registers any new subscriptions.
        /// </summary>
        public void UpdateSchedules(RemoteScheduledClientCommandContract contract)
        {
            lock (ScheduleRunsLock)
            using (var plist = PropertyList.Open(ScheduleRunsPList, true))
            {
                // A missing key comes back as MinValue, which is then treated as "never run".
                DateTimeOffset? lastRun = plist.GetValueForKey(contract.ItemId.ToString(), DateTimeOffset.MinValue);
                if (lastRun == DateTimeOffset.MinValue) lastRun = null;

                if (lastRun != null)
                {
                    // Stored offsets are shown in local time so the log matches the machine clock.
                    lastRun = lastRun.Value.ToLocalTime();
                    Logger.Info("\"" + contract.Name + "\" was last run at '" + lastRun +
                                "'.");
                }

                // let's start fresh; will resume schedules below as necessary
                ResetSchedules(contract);

                // Contract is already dereferenced above, so only the Triggers check here changes
                // the outcome; a job with no triggers is left with everything cancelled.
                if (contract != null && contract.Triggers != null)
                {
                    // see if task is already earmarked for execution
                    var next = contract.Triggers.OfType<ICalendarTrigger>().Select(t => ResolveTrigger(t, lastRun))
                        .Where(r => r.HasValue)
                        .OrderBy(r => r).FirstOrDefault();

                    // found a valid next run time
                    if (next != null)
                    {
                        // The minute count truncates toward zero, so a run 90 seconds away logs as
                        // 1 minute.
                        Logger.Info("Task \"{0}\" is scheduled at \"{1}\" {2} minutes from now.  {3}", 
                            contract.Name, next.Value, (int)next.Value.Subtract(DateTimeOffset.Now).TotalMinutes, contract.ItemId);

                        // let dispatcher manage the task schedule from here
                        Scheduler.Schedule(contract.ItemId.ToString(), c => ProcessScheduleDue(c, recordRun: true, due: next.Value),
                            contract, next.Value.LocalDateTime);
                    }

                    // check for related registration trigger; some services do not respond to the ServiceStart
                    // event and therefore we need a kick-start to initiate the runs
                    var registrationTrigger = contract.Triggers.OfType<RegistrationTrigger>().FirstOrDefault();
                    if (registrationTrigger != null)
                    {
                        if (lastRun == null)
                        {
                            // Runs at once only when no run was ever recorded; after that the
                            // stored time keeps the calendar schedule in charge.
                            ProcessScheduleDue(contract, recordRun: true);
                        }
                    }

                    // any asynchronous triggers that need to be scanned for?  LogonTrigger, BootTrigger
                    Logger.Trace("Scanning for logon triggers for task {0}", contract.ItemId);
                    // Resolved per update rather than cached, so it must already be registered
                    // when schedules arrive.
                    var externalScheduleManager = ServiceLocation.Resolve<IExternalLaunchScheduleManager>();

                    // check for related logon trigger
                    var logonTrigger = contract.Triggers.OfType<LogonTrigger>()
                                               .FirstOrDefault(t => IsWithinBounds(t));
                    if (logonTrigger != null)
                    {
                        Logger.Trace("Scheduling logon trigger for task {0}", contract.ItemId);
                        externalScheduleManager.ScheduleTrigger(contract, logonTrigger, "logon");
                    }

                    var bootTrigger = contract.Triggers.OfType<BootTrigger>().FirstOrDefault(t => IsWithinBounds(t));
                    if (bootTrigger != null)
                    {
                        Logger.Trace("Scheduling boot trigger for task {0}", contract.ItemId);
                        externalScheduleManager.ScheduleTrigger(contract, bootTrigger, "boot");
                    }

                    // find any premature, disabled triggers and schedule for next enablement
                    var schedulePremature = contract.Triggers.Where(t => !(t is ICalendarTrigger))
                                    .Where(t => t.StartBoundary.HasValue && t.StartBoundary.Value > DateTime.Now)
                                    .Select(t => t.StartBoundary.Value).OrderBy(r => r).FirstOrDefault();


                    // FirstOrDefault on an empty sequence gives DateTime.MinValue, so this test
                    // means "some non-calendar trigger has a future start".
                    if (schedulePremature > DateTime.MinValue)
                    {
                        // Re-running the whole update when a trigger starts lets its logon or boot
                        // registration pass IsWithinBounds at that time.
                        Scheduler.Schedule(contract.ItemId.ToString() + ".premature", UpdateSchedules,
                            contract, schedulePremature);
                    }

                    // find the earliest upcoming trigger expiration and schedule a re-evaluation for it
                    var scheduleExpire = contract.Triggers.Where(t => !(t is ICalendarTrigger))
                                    .Where(t => t.EndBoundary.HasValue && t.EndBoundary.Value > DateTime.Now)
                                    .Select(t => t.EndBoundary.Value).OrderBy(r => r).FirstOrDefault();


                    // Same MinValue test; re-evaluating at the end boundary lets ResetSchedules
                    // clear triggers that have expired.
                    if (scheduleExpire > DateTime.MinValue)
                    {
                        Scheduler.Schedule(contract.ItemId.ToString() + ".expiration", UpdateSchedules,
                            contract, scheduleExpire);
                    }
                }

            }
        }


        /// <summary>
        /// Processes external request to force a schedule item to be run.
        /// </summary>
        public void ProcessScheduleDue(Guid scheduleId, bool recordRun)
        {
            // Looks the item up by id so external callers need not hold the contract.
            var itemManager = ServiceLocation.Resolve<IClientItemManager>();
            var item = itemManager.GetItem(scheduleId, ItemUpdateMode.IncludeTargetItem);
            ProcessScheduleDue((RemoteScheduledClientCommandContract) item.InnerContract,
                               recordRun);
        }


        /// <summary>
        /// Processes schedule due event.  Sends command to agent.
        /// </summary>
        public void ProcessScheduleDue(RemoteScheduledClientCommandContract contract, bool recordRun)
        {
            ProcessScheduleDue(contract, recordRun, DateTimeOffset.MinValue);
        }

        /// <summary>
        /// A timed run passes the time it was due: its timer counts whole milliseconds and can come
        /// a little before it, so the run is recorded no earlier, or that occurrence would resolve
        /// as the next run again.
        /// </summary>
        private void ProcessScheduleDue(RemoteScheduledClientCommandContract contract, bool recordRun, DateTimeOffset due)
        {
            var taskInstanceId = Guid.NewGuid();

            // Built unstarted so it is in the pool before it can run and finish; otherwise its
            // removal in finally could run before the add and leave it there for good.
            var scheduledItemTask = new Task(() =>
                                        ProcessScheduleRun(contract, taskInstanceId, recordRun, due, _tokenSource.Token)
            );

            _scheduleTasks[taskInstanceId] = scheduledItemTask;

            scheduledItemTask.Start();
        }

        /// <summary>
        /// Any run failure is logged and swallowed here, so one job cannot bring down the service.
        /// </summary>
        private void ProcessScheduleRun(RemoteScheduledClientCommandContract contract, Guid taskInstanceId, bool recordRun, DateTimeOffset due, CancellationToken cancellationToken)
        {
            try
            {
                // stamp that this task has been run
                if (recordRun) RecordRun(contract, DateTimeOffset.Now < due ? due : DateTimeOffset.Now);

                Logger.Trace("ScheduleManager invoking ScheduleProcessor for task \"{0}\" ({1})", contract.Name, contract.ItemId);

                var runner = ServiceLocation.DefaultUnityContainer
                                  .Resolve<IScheduledItemRunner>();

                runner.RunSchedule(contract, cancellationToken);

            }
            catch (CommunicationException ex)
            {

                var exceptionMessage = ex.Message;
                // The cause of an HTTP failure usually sits two exceptions deep; it is appended so
                // the log shows why the call failed.
                if (ex.InnerException is HttpRequestException)
                {
                    if (ex.InnerException.InnerException != null)
                    {
                        exceptionMessage += " " + ex.InnerException.InnerException.Message + ".";
                    }
                }
                
                
                Logger.Warning("Unable to run scheduled item \"{0}\" ({1}). {2}", contract.Name, contract.ItemId, exceptionMessage);
                
                // do not reschedule immediately, as this would be caught
                // an uncompetitive loop; rather, reset the schedules then
                // and reschedule to next run time
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error running scheduled item \"{0}\" ({1})", contract.Name, contract.ItemId);
            }
            finally
            {
                // garbage collect task from pool
                _scheduleTasks.TryRemove(taskInstanceId, out _);

                // reinstate master schedule
                if (recordRun) UpdateSchedules(contract);
            }

        }


        /// <summary>
        /// Records a new execution run of a scheduled task item.
        /// </summary>
        /// <param name="contract">Contract.</param>
        /// <param name="runTime">Run time.</param>
        public void RecordRun(RemoteScheduledClientCommandContract contract, DateTimeOffset runTime)
        {
            // Opened and saved per write, so each stamp reaches disk on its own.
            lock (ScheduleRunsLock)
            using (var plist = PropertyList.Open(ScheduleRunsPList, true))
            {
                plist.Set(contract.ItemId.ToString(), runTime);
                plist.Save();
            }
        }

        /// <summary>
        /// Removes any re-occurring schedules associated with the given contract.
        /// </summary>
        public void RemoveSchedules(RemoteScheduledClientCommandContract contract)
        {
            ResetSchedules(contract);

            // let the plist file know this task is done for keeps
            lock (ScheduleRunsLock)
            using (var plist = PropertyList.Open(ScheduleRunsPList, true))
            {
                // Clearing the key means a later re-add counts as never run and gets the
                // registration kick-start again.
                plist.Clear(contract.ItemId.ToString());
                plist.Save();
            }

            var externalScheduleManager = ServiceLocation.Resolve<IExternalLaunchScheduleManager>();

            externalScheduleManager.ClearSchedules(contract, "logon");
            externalScheduleManager.ClearSchedules(contract, "boot");

        }


        /// <summary>
        /// Cancels all three scheduler ids; logon and boot are cleared only if no trigger of that
        /// kind is within bounds.
        /// </summary>
        private void ResetSchedules(RemoteScheduledClientCommandContract contract)
        {
            // destroy any existing schedules created for this instance
            Scheduler.Cancel(contract.ItemId.ToString());
            Scheduler.Cancel(contract.ItemId.ToString() + ".premature");
            Scheduler.Cancel(contract.ItemId.ToString() + ".expiration");


            // test for external scheduling managers that need their schedules
            // invalidated outside of the Schedule Dispatcher gamut
            if (contract.Triggers != null)
            {
                var externalScheduleManager = ServiceLocation.Resolve<IExternalLaunchScheduleManager>();

                if (!contract.Triggers.OfType<LogonTrigger>().Any(IsWithinBounds))
                {
                    externalScheduleManager.ClearSchedules(contract, "logon");
                }

                if (!contract.Triggers.OfType<BootTrigger>().Any(IsWithinBounds))
                {
                    externalScheduleManager.ClearSchedules(contract, "boot");
                }
            }
        }



        private static DateTimeOffset? ResolveTrigger<TTrigger>(TTrigger trigger, DateTimeOffset? lastRun)
            where TTrigger : class, ICalendarTrigger
        {
            // The provider is looked up by the trigger's runtime type, because the calls here pass
            // ICalendarTrigger as the generic argument.
            var providerType = typeof (ICalendarTriggerResolutionProvider<>).MakeGenericType(trigger.GetType());
            var provider = ServiceLocation.DefaultUnityContainer.IsRegistered(providerType)
                ? (ICalendarTriggerResolutionProvider<TTrigger>) ServiceLocation.DefaultUnityContainer.Resolve(providerType) : null;

            // A type with no exported provider yields null and is dropped from the next-run choice
            // rather than failing the whole update.
            if (provider == null)
            {
                Logger.Warning("Trigger type '{0}' is not supported by this agent.", trigger.GetType().Name);
                return null;
            }

            DateTimeOffset? next = provider.ResolveNext(trigger, lastRun, TimeZoneInfo.Local);

            Logger.Trace("Next run for '{0}' is: {1}", trigger.GetType().Name, next == null ? "null" : next.ToString());

            return next;
        }


        /// <summary>
        /// Tests a trigger to ensure that now is within its start and end boundaries.
        /// </summary>
        /// <param name="trigger"></param>
        /// <returns></returns>
        private bool IsWithinBounds(Trigger trigger)
        {
            // A missing boundary is open on that side; both ends are inclusive.
            return (trigger != null && (!trigger.StartBoundary.HasValue || trigger.StartBoundary.Value <=
                                        DateTime.Now) && (!trigger.EndBoundary.HasValue || trigger.EndBoundary.Value >=
                                                          DateTime.Now));
        }

        #endregion

        public void Start()
        {
            // Registering itself lets others resolve this instance through both interfaces.
            ServiceLocation.DefaultUnityContainer.RegisterInstance<IScheduleManager>(this);
            ServiceLocation.DefaultUnityContainer.RegisterInstance<IScheduleProcessor>(this);
        }

        public void RequestStop()
        {
            _tokenSource.Cancel();
        }

        public void Stop(int timeoutMs)
        {
            RequestStop();

            // Waits at most timeoutMs; runs still going after that are left running.
            Task.WaitAll(_scheduleTasks.Values.ToArray(), timeoutMs);
        }
    }
}
