using System.Runtime.Serialization;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Fires when a user logs on.
    /// </summary>
    [DataContract(Namespace = Trigger.ContractNamespace)]
    public class LogonTrigger : Trigger
    {
    }
}
