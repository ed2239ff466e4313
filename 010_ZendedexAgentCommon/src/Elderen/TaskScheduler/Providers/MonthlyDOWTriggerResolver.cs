/*
 * Matches a day only when its week of the month, its month and its weekday are all selected.
 */
using System;

namespace Elderen.TaskScheduler.Providers
{
    /// <summary>
    /// Runs on DaysOfWeek that fall in WeeksOfMonth of MonthsOfYear.
    /// </summary>
    public class MonthlyDOWTriggerResolver : CalendarTriggerResolver<MonthlyDOWTrigger>, ICalendarTriggerResolutionProvider<ICalendarTrigger>
    {
        protected override bool OccursOn(MonthlyDOWTrigger trigger, DateTime day, DateTime startDay)
        {
            // Days 1–7 give week 0 and days 8–14 give week 1, so days 29–31 give week 4.
            int week = (day.Day - 1) / 7;
            // Week 4 has no bit of its own. LastWeek matches the final seven days of a month, for
            // example the 25th to the 31st of a 31-day month.
            bool inWeek = (week < 4 && (trigger.WeeksOfMonth & (WhichWeek)(1 << week)) != 0)
                          || ((trigger.WeeksOfMonth & WhichWeek.LastWeek) != 0
                              && day.Day + 7 > DateTime.DaysInMonth(day.Year, day.Month));
            return inWeek && Includes(trigger.MonthsOfYear, day.Month) && Includes(trigger.DaysOfWeek, day.DayOfWeek);
        }
    }
}
