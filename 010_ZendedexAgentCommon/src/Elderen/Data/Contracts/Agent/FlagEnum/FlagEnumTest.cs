using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.FlagEnum
{
    /// <summary>A value a numeric field must equal; 0 means no test.</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class FlagEnumTest
    {
        [DataMember]
        public long TestValue { get; set; }
    }
}
