using System;

namespace Elderen.TaskScheduler.Providers
{
    /// <summary>
    /// Runs on DaysOfWeek in every WeeksInterval-th week (at least 1), weeks starting on the Sunday
    /// on or before StartBoundary's day.
    /// </summary>
    public class WeeklyTriggerResolver : CalendarTriggerResolver<WeeklyTrigger>, ICalendarTriggerResolutionProvider<ICalendarTrigger>
    {
        protected override bool OccursOn(WeeklyTrigger trigger, DateTime day, DateTime startDay)
        {
            DateTime firstWeek = startDay.AddDays(-(int)startDay.DayOfWeek);
            return (day - firstWeek).Days / 7 % Math.Max((int)trigger.WeeksInterval, 1) == 0
                   && Includes(trigger.DaysOfWeek, day.DayOfWeek);
        }

        protected override int SearchDays(WeeklyTrigger trigger)
        {
            return Math.Max((int)trigger.WeeksInterval, 1) * 7 + 7;
        }
    }
}
