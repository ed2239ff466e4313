using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.FileInventory.Filters
{
    /// <summary>A filter on file hashes.</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class FileHashFilterContract : FileFilterBaseContract
    {
    }
}
