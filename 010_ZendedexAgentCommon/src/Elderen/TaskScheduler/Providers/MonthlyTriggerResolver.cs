using System;

namespace Elderen.TaskScheduler.Providers
{
    /// <summary>
    /// Runs on DaysOfMonth, and on the last day when RunOnLastDayOfMonth, of MonthsOfYear.
    /// </summary>
    public class MonthlyTriggerResolver : CalendarTriggerResolver<MonthlyTrigger>, ICalendarTriggerResolutionProvider<ICalendarTrigger>
    {
        protected override bool OccursOn(MonthlyTrigger trigger, DateTime day, DateTime startDay)
        {
            return Includes(trigger.MonthsOfYear, day.Month)
                   && ((trigger.DaysOfMonth != null && Array.IndexOf(trigger.DaysOfMonth, day.Day) >= 0)
                       || (trigger.RunOnLastDayOfMonth && day.Day == DateTime.DaysInMonth(day.Year, day.Month)));
        }
    }
}
