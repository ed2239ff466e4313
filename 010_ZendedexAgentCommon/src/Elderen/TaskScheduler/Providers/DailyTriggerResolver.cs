/*
 * Decides whether a daily trigger runs on a day: the whole days since the start day must be a
 * multiple of DaysInterval, taken as at least 1.
 */
using System;

namespace Elderen.TaskScheduler.Providers
{
    /// <summary>
    /// Runs every DaysInterval days (at least 1) from StartBoundary's day.
    /// </summary>
    public class DailyTriggerResolver : CalendarTriggerResolver<DailyTrigger>, ICalendarTriggerResolutionProvider<ICalendarTrigger>
    {
        protected override bool OccursOn(DailyTrigger trigger, DateTime day, DateTime startDay)
        {
            // Interval 3 from the 1st: the 7th gives 6 % 3 == 0 and matches.
            return (day - startDay).Days % Math.Max((int)trigger.DaysInterval, 1) == 0;
        }

        protected override int SearchDays(DailyTrigger trigger)
        {
            return Math.Max((int)trigger.DaysInterval, 1) + 1;
        }
    }
}
