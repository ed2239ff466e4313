using System;
using System.Runtime.Serialization;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Fires on DaysOfWeek in WeeksOfMonth of MonthsOfYear at the time of day of StartBoundary.
    /// Week n of a month is days 7(n-1)+1 to 7n; the last week is the last seven days.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    public class MonthlyDOWTrigger : Trigger, ICalendarTrigger
    {
        [DataMember]
        public DaysOfTheWeek DaysOfWeek { get; set; }

        [DataMember]
        public MonthsOfTheYear MonthsOfYear { get; set; }

        [DataMember]
        public WhichWeek WeeksOfMonth { get; set; }
    }

    [Flags]
    public enum WhichWeek : short
    {
        FirstWeek = 0x1,
        SecondWeek = 0x2,
        ThirdWeek = 0x4,
        FourthWeek = 0x8,
        LastWeek = 0x10,
        AllWeeks = 0x1F
    }
}
