using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent
{
    /// <summary>
    /// Base of the contracts that are parts of others (e.g. the principals a provisioned group
    /// includes).
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public abstract class BaseContract
    {
    }
}
