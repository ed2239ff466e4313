using System;

namespace Elderen.TaskScheduler.Providers
{
    /// <summary>
    /// Resolves StartBoundary while it has not been run since then and is not past EndBoundary.
    /// </summary>
    public class OnceTriggerResolver : CalendarTriggerResolver<OnceTrigger>, ICalendarTriggerResolutionProvider<ICalendarTrigger>
    {
        protected override bool OccursOn(OnceTrigger trigger, DateTime day, DateTime startDay)
        {
            return day == startDay;
        }

        protected override int SearchDays(OnceTrigger trigger)
        {
            return 0;
        }
    }
}
