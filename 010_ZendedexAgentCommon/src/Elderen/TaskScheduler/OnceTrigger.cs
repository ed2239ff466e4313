using System.Runtime.Serialization;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Fires once, at StartBoundary.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    public class OnceTrigger : Trigger, ICalendarTrigger
    {
    }
}
