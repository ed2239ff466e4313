using System.Runtime.Serialization;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Fires once when the schedule is first registered.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    public class RegistrationTrigger : Trigger
    {
    }
}
