using System.Runtime.Serialization;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Fires on DaysOfMonth (and/or the last day) of MonthsOfYear at the time of day of
    /// StartBoundary.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    public class MonthlyTrigger : Trigger, ICalendarTrigger
    {
        [DataMember]
        public int[] DaysOfMonth { get; set; }

        [DataMember]
        public MonthsOfTheYear MonthsOfYear { get; set; }

        [DataMember]
        public bool RunOnLastDayOfMonth { get; set; }
    }
}
