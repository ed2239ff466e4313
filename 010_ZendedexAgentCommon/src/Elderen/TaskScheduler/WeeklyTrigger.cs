using System.Runtime.Serialization;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Fires on DaysOfWeek of every WeeksInterval-th week (counted from the week of
    /// StartBoundary, weeks start on Sunday) at the time of day of StartBoundary.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    public class WeeklyTrigger : Trigger, ICalendarTrigger
    {
        [DataMember]
        public short WeeksInterval { get; set; }

        [DataMember]
        public DaysOfTheWeek DaysOfWeek { get; set; }
    }
}
