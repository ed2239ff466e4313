using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.ClientItems
{
    /// <summary>Base of the file filter client items (type FileFilter).</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public abstract class FileFilterBaseContract : BaseClientItemContract
    {
    }
}
