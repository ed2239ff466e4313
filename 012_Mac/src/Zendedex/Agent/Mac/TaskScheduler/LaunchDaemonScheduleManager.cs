/*
 * Turns a scheduled command's triggers into launchd property-list files, one per trigger, named
 * from the command's ItemId and the trigger's index. Logon triggers go to the LaunchAgents folder
 * and all others to LaunchDaemons. Each file is saved, set to owner root with mode 644, and loaded
 * with launchctl. ClearSchedules unloads and deletes matching files in both folders. The trigger's
 * subtype decides which launchd keys are written, and an unrecognised subtype is neither saved nor
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Diagnostics;
using Elderen.TaskScheduler;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.PropertyLists;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.TaskScheduler;

namespace Zendedex.Agent.Mac.TaskScheduler
{
    [Export(typeof(IExternalLaunchScheduleManager))]
    public class LaunchDaemonScheduleManager : IExternalLaunchScheduleManager
    {

        /// <summary>
        /// The leading "./" makes this folder relative to the process's current directory rather
        /// than the filesystem root.
        /// </summary>
        public static readonly string DaemonsPlistPath = @"./Library/LaunchDaemons";

        public static readonly string AgentsPlistPath = @"./Library/LaunchAgents";

        /// <summary>
        /// Placeholder 0 is the command's ItemId and placeholder 1 is the trigger index; for
        /// example item 42, trigger 0 gives com.zendedex.agent.42.trigger.0.
        /// </summary>
        public static readonly string PlistFileNameFormat = "com.zendedex.agent.{0}.trigger.{1}";

        public static readonly string PlistFileNameFormatWithExt = PlistFileNameFormat + ".plist";

        /// <summary>
        /// A null contract or null trigger list does nothing. This method only writes files; it
        /// does not remove any existing ones.
        /// </summary>
        public void UpdateSchedules(RemoteScheduledClientCommandContract contract)
        {
            if (contract == null)
            {
                return;
            }

            if (contract?.Triggers != null)
            {
                ScheduleTriggers(contract);
            }
        }

        public void RemoveSchedules(RemoteScheduledClientCommandContract contract)
        {
            if (contract == null)
            {
                return;
            }

            ClearSchedules(contract);
        }

        /// <summary>
        /// A null pattern becomes "*"; for example, ItemId 42 searches
        /// "com.zendedex.agent.42.trigger.*.plist" and matches every trigger file of that command.
        /// Pattern "0" matches only trigger 0.
        /// </summary>
        public void ClearSchedules(RemoteScheduledClientCommandContract contract, string pattern = null)
        {
            var search = string.Format(PlistFileNameFormatWithExt, contract.ItemId, pattern ?? "*");
            string[] directories = {
                DaemonsPlistPath,
                AgentsPlistPath
            };
            foreach (var directory in directories)
            {
                if (!System.IO.Directory.Exists(directory))
                {
                    Logger.Trace("LaunchDaemonScheduleManager skipping non-existent path {0}", directory);
                    continue;
                }
                foreach (var file in System.IO.Directory.EnumerateFiles(directory, search))
                {
                    Logger.Trace("LaunchDaemonScheduleManager found file {0} to be removed", file);
                    if (System.IO.File.Exists(file))
                    {

                        Logger.Trace("Clearing {0} trigger for task {1}", pattern, contract.ItemId);
                        // The job is unloaded before its file is deleted, so launchd drops it. The
                        // call waits up to 5000 ms and its result is not checked.
                        Script.Run($"launchctl unload {QuoteArgument(file)}", 5000, CancellationToken.None);
                        System.IO.File.Delete(file);
                        Logger.Trace("LaunchDaemonScheduleManager deleted file {0}", file);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the value in single quotes for the shell and rewrites each embedded quote as '\'';
        /// for example, a'b becomes 'a'\''b'. Null becomes ''.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Indexes start at 0 and follow the order of the trigger list. They become the trigger
        /// part of each label and file name.
        /// </summary>
        private void ScheduleTriggers(RemoteScheduledClientCommandContract contract)
        {
            int triggerId = 0;
            foreach (var trigger in contract.Triggers)
            {
                ScheduleTrigger(contract, trigger, (triggerId++).ToString());
            }
        }

        public void ScheduleTrigger(RemoteScheduledClientCommandContract contract, Trigger trigger,
            string triggerIdentifier)
        {
            // The label doubles as the plist's Label key and as the file name without its
            // extension.
            var label = string.Format(PlistFileNameFormat, contract.ItemId, triggerIdentifier);
            var filepath = System.IO.Path.Combine(trigger is LogonTrigger ? AgentsPlistPath : DaemonsPlistPath, label + ".plist");

            Logger.Trace("Configuring plist '{0}'", filepath);

            using (PropertyList plist = PropertyList.Open(filepath, true))
            {
                plist.Set("Label", label);
                plist.Set("WorkingDirectory", AgentEnvironment.InstallPath.FullName);
                // The job runs AgentUtil from the install directory with the command's ItemId and
                // "-recordRun true".
                plist.SetArray("ProgramArguments", new[] { "AgentUtil", "-scheduleId", contract.ItemId.ToString(),
                    "-recordRun", "true"});

                if (trigger is OnceTrigger)
                {
                    ScheduleTrigger(plist, (OnceTrigger)trigger);
                }
                else if (trigger is DailyTrigger)
                {
                    ScheduleTrigger(plist, (DailyTrigger)trigger);
                }
                else if (trigger is WeeklyTrigger)
                {
                    ScheduleTrigger(plist, (WeeklyTrigger)trigger);
                }
                else if (trigger is MonthlyDOWTrigger)
                {
                    ScheduleTrigger(plist, (MonthlyDOWTrigger)trigger);
                }
                else if (trigger is MonthlyTrigger)
                {
                    ScheduleTrigger(plist, (MonthlyTrigger)trigger);
                }
                else if (trigger is BootTrigger)
                {
                    ScheduleTrigger(plist, (BootTrigger)trigger);
                }
                else if (trigger is LogonTrigger)
                {
                    ScheduleTrigger(plist, (LogonTrigger)trigger);
                }
                else
                {
                    Logger.Warning("Recieved unsupported trigger type: " + trigger.GetType().FullName);
                    // Returning here skips SaveAndLoad, so nothing is written or loaded for an
                    // unsupported trigger.
                    return;
                }

                // Monthly, day-of-week monthly, boot and logon triggers add no schedule keys, so
                // their files are saved and loaded with only the label, working directory and
                // arguments.
                SaveAndLoad(plist, filepath);
            }
        }

        /// <summary>
        /// Creates the folder if needed, saves the file and throws if it still does not exist. The
        /// single shell command chains its steps with &amp;&amp;, so launchctl load runs only if
        /// chown and chmod succeed.
        /// </summary>
        private void SaveAndLoad(PropertyList plist, string filePath)
        {
            Logger.Trace("Saving plist");
            // Make sure directory exists
            string dir = System.IO.Path.GetDirectoryName(filePath);
            if (!System.IO.Directory.Exists(dir))
                System.IO.Directory.CreateDirectory(dir);

            // Save
            plist.Save();
            if (!System.IO.File.Exists(filePath))
                throw new Exception($"Unable to save plist '{filePath}'");

            // Load plist
            string quotedPath = QuoteArgument(filePath);
            Script.Run($"chown root {quotedPath} && chmod 644 {quotedPath} && launchctl load {quotedPath}", 5000,
                CancellationToken.None);
        }

        /// <summary>
        /// Reading StartBoundary.Value throws when the trigger has no start. Minute, hour, day and
        /// month are written; launchd's calendar has no year.
        /// </summary>
        private void ScheduleTriggerStart(PropertyList plist, Trigger trigger)
        {
            DateTime start = trigger.StartBoundary.Value;
            plist.Set("StartCalendarInterval", new Dictionary<string, object>()
            {
                {"Minute", start.Minute},
                {"Hour", start.Hour},
                {"Day", start.Day},
                {"Month", start.Month}
            });
        }

        /// <summary>
        /// Returns true only after writing StartInterval from the repetition interval; for example,
        /// a 15-minute interval gives 900. It returns false without writing anything when now plus
        /// the duration falls before the end boundary. ExitTimeOut is set to the duration in
        /// seconds when StopAtDurationEnd is true.
        /// </summary>
        private bool ScheduleRepetition(PropertyList plist, Trigger trigger)
        {
            if (trigger.Repetition != null)
            {
                if (trigger.Repetition.Duration.HasValue)
                {
                    if (trigger.EndBoundary.HasValue)
                    {
                        DateTimeOffset now = DateTimeOffset.Now;
                        if (now.Add(trigger.Repetition.Duration.Value) < trigger.EndBoundary.Value)
                        {
                            return false;
                        }
                    }

                    if (trigger.Repetition.StopAtDurationEnd == true)
                    {
                        plist.Set("ExitTimeOut", trigger.Repetition.Duration.Value.TotalSeconds);
                    }
                }

                if (trigger.Repetition.Interval.HasValue)
                {
                    plist.Set("StartInterval", (int)trigger.Repetition.Interval.Value.TotalSeconds);
                    return true;
                }
            }

            return false;

        }

        public void ScheduleTrigger(PropertyList plist, OnceTrigger trigger)
        {
            ScheduleTriggerStart(plist, trigger);
            // launchd's calendar has no year, so the job is told to run only once.
            plist.Set("LaunchOnlyOnce", true);
        }

        public void ScheduleTrigger(PropertyList plist, DailyTrigger trigger)
        {
            // A DaysInterval of zero or less writes no schedule keys.
            if (trigger.DaysInterval > 0)
            {
                _ = trigger.StartBoundary.Value.Day;
                // Every day runs at the time of day in StartBoundary; a longer interval runs every
                // N days counted from load time, for example an interval of 2 gives 172800 seconds.
                if (trigger.DaysInterval == 1)
                {
                    plist.Set("StartCalendarInterval", new Dictionary<string, object>()
                    {
                        {"Minute", trigger.StartBoundary.Value.Minute},
                        {"Hour", trigger.StartBoundary.Value.Hour}
                    });
                }
                else
                {
                    plist.Set("StartInterval", trigger.DaysInterval * 24 * 60 * 60);
                }
            }
        }

        public void ScheduleTrigger(PropertyList plist, WeeklyTrigger trigger)
        {
            DateTime boundary = trigger.StartBoundary.Value;

            if (trigger.WeeksInterval > 1)
            {
                // An interval of several weeks replaces the per-weekday schedule entirely; for
                // example 2 weeks gives 1209600 seconds.
                plist.Set("StartInterval", trigger.WeeksInterval * 7 * 24 * 60 * 60);
            }
            else
            {
                List<IDictionary<string, object>> days = new List<IDictionary<string, object>>();
                // The array index becomes launchd's Weekday value, from 0 for Sunday through 6 for
                // Saturday.
                DaysOfTheWeek[] daysofWeek = new DaysOfTheWeek[] { DaysOfTheWeek.Sunday, DaysOfTheWeek.Monday, DaysOfTheWeek.Tuesday, DaysOfTheWeek.Wednesday, DaysOfTheWeek.Thursday, DaysOfTheWeek.Friday, DaysOfTheWeek.Saturday };

                for (int i = 0; i < daysofWeek.Length; i++)
                {
                    // Tests one flag at a time; for example, Monday|Wednesday adds entries with
                    // Weekday 1 and 3. No flags set gives an empty array.
                    if (daysofWeek[i] == (trigger.DaysOfWeek & daysofWeek[i]))
                    {
                        days.Add(new Dictionary<string, object>()
                        {
                            {"Minute", boundary.Minute},
                            {"Hour", boundary.Hour},
                            {"Weekday", i}
                        });
                    }
                }
                plist.SetArray("StartCalendarInterval", days);
            }
        }

        public void ScheduleTrigger(PropertyList plist, MonthlyTrigger trigger)
        {
            //This is not a valid trigger for OSX
        }

        public void ScheduleTrigger(PropertyList plist, MonthlyDOWTrigger trigger)
        {
            //This is not a valid trigger for OSX
        }

        public void ScheduleTrigger(PropertyList plist, BootTrigger trigger)
        {
        }

        public void ScheduleTrigger(PropertyList plist, LogonTrigger trigger)
        {
        }
    }
}
