using System;

namespace Elderen.TaskScheduler.Providers
{
    /// <summary>
    /// Shared resolution for day-based calendar triggers: walks the days from the later of
    /// StartBoundary and lastRun and returns the first day the trigger runs on, at the time of day
    /// of StartBoundary. Its public ResolveNext(ICalendarTrigger, ...) lets the concrete resolvers
    /// also serve as ICalendarTriggerResolutionProvider&lt;ICalendarTrigger&gt;.
    /// </summary>
    public abstract class CalendarTriggerResolver<T> : ICalendarTriggerResolutionProvider<T>
        where T : Trigger, ICalendarTrigger
    {
        public DateTimeOffset? ResolveNext(ICalendarTrigger trigger, DateTimeOffset? lastRun, TimeZoneInfo tz)
        {
            return ResolveNext((T)trigger, lastRun, tz);
        }

        public DateTimeOffset? ResolveNext(T trigger, DateTimeOffset? lastRun, TimeZoneInfo tz)
        {
            if (trigger?.StartBoundary == null)
            {
                return null;
            }

            tz = tz ?? TimeZoneInfo.Local;
            DateTime start = ToWallClock(trigger.StartBoundary.Value, tz);
            DateTimeOffset startInstant = ToInstant(start, tz);
            DateTime day = lastRun.HasValue && lastRun.Value > startInstant
                ? TimeZoneInfo.ConvertTime(lastRun.Value, tz).Date
                : start.Date;

            int searchDays = SearchDays(trigger);
            for (int i = 0; i <= searchDays; i++, day = day.AddDays(1))
            {
                if (!OccursOn(trigger, day, start.Date))
                {
                    continue;
                }

                DateTimeOffset next = ToInstant(day + start.TimeOfDay, tz);
                if (next < startInstant || (lastRun.HasValue && next <= lastRun.Value))
                {
                    continue;
                }

                return IsBeforeEnd(trigger, next, tz) ? next : (DateTimeOffset?)null;
            }

            return null;
        }

        /// <summary>
        /// Whether the trigger runs on the given wall-clock day (startDay is StartBoundary's day).
        /// </summary>
        protected abstract bool OccursOn(T trigger, DateTime day, DateTime startDay);

        /// <summary>
        /// How many days to look ahead before giving up; by default enough for a 29 February.
        /// </summary>
        protected virtual int SearchDays(T trigger)
        {
            return 366 * 8 + 31;
        }

        protected static bool IsBeforeEnd(Trigger trigger, DateTimeOffset when, TimeZoneInfo tz)
        {
            return !trigger.EndBoundary.HasValue || when <= ToInstant(ToWallClock(trigger.EndBoundary.Value, tz), tz);
        }

        /// <summary>
        /// A boundary without a time zone is already wall-clock time in tz; others are converted.
        /// </summary>
        protected static DateTime ToWallClock(DateTime value, TimeZoneInfo tz)
        {
            return DateTime.SpecifyKind(
                value.Kind == DateTimeKind.Unspecified ? value : TimeZoneInfo.ConvertTime(value, tz),
                DateTimeKind.Unspecified);
        }

        /// <summary>
        /// The instant of a wall-clock time in tz; a time skipped by a clock change moves forward.
        /// </summary>
        protected static DateTimeOffset ToInstant(DateTime wallClock, TimeZoneInfo tz)
        {
            while (tz.IsInvalidTime(wallClock))
            {
                wallClock = wallClock.AddHours(1);
            }

            return new DateTimeOffset(wallClock, tz.GetUtcOffset(wallClock));
        }

        protected static bool Includes(DaysOfTheWeek days, DayOfWeek day)
        {
            return (days & (DaysOfTheWeek)(1 << (int)day)) != 0;
        }

        protected static bool Includes(MonthsOfTheYear months, int month)
        {
            return (months & (MonthsOfTheYear)(1 << (month - 1))) != 0;
        }
    }
}
