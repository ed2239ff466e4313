using System.Runtime.Serialization;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Fires when the machine starts.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    public class BootTrigger : Trigger
    {
    }
}
