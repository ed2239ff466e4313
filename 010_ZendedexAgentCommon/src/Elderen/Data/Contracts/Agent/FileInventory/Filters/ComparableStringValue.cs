using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.FileInventory.Filters
{
    /// <summary>A value to compare a string with; an empty Value places no limit.</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ComparableStringValue
    {
        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public CompareOption CompareBy { get; set; }
    }
}
