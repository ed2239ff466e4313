using System;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Works out the next run of a calendar trigger.
    /// </summary>
    public interface ICalendarTriggerResolutionProvider<T> where T : ICalendarTrigger
    {
        /// <summary>
        /// The first run after lastRun (or at/after StartBoundary when it never ran), computed in
        /// the given time zone; null when there is none before EndBoundary. It may lie in the past
        /// (a missed run), which the agent then runs at once.
        /// </summary>
        DateTimeOffset? ResolveNext(T trigger, DateTimeOffset? lastRun, TimeZoneInfo tz);
    }
}
