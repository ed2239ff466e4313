using System;
using System.Runtime.Serialization;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Base of every schedule trigger. Boundaries without a time zone (Kind Unspecified) are wall
    /// clock times in the time zone the trigger is resolved in.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    [KnownType(typeof(OnceTrigger))]
    [KnownType(typeof(DailyTrigger))]
    [KnownType(typeof(WeeklyTrigger))]
    [KnownType(typeof(MonthlyTrigger))]
    [KnownType(typeof(MonthlyDOWTrigger))]
    [KnownType(typeof(BootTrigger))]
    [KnownType(typeof(LogonTrigger))]
    [KnownType(typeof(RegistrationTrigger))]
    public abstract class Trigger
    {
        public const string ContractNamespace = "http://schemas.zendedex.com/agent/2017";

        [DataMember]
        public DateTime? StartBoundary { get; set; }

        [DataMember]
        public DateTime? EndBoundary { get; set; }

        [DataMember]
        public RepetitionPattern Repetition { get; set; }
    }

    /// <summary>
    /// Repeats a triggered run every Interval for Duration.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    public class RepetitionPattern
    {
        [DataMember]
        public TimeSpan? Duration { get; set; }

        [DataMember]
        public TimeSpan? Interval { get; set; }

        [DataMember]
        public bool? StopAtDurationEnd { get; set; }
    }
}
