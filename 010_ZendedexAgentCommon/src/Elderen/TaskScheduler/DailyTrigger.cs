using System.Runtime.Serialization;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Fires every DaysInterval days at the time of day of StartBoundary.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    public class DailyTrigger : Trigger, ICalendarTrigger
    {
        [DataMember]
        public short DaysInterval { get; set; }
    }
}
