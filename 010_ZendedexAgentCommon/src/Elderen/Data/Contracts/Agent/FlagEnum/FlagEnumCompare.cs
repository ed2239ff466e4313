using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.FlagEnum
{
    /// <summary>
    /// A flags test: (field AND CompareValue) compared with TestValue; it passes when the result of
    /// that equality is CompareEquals.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class FlagEnumCompare : FlagEnumTest
    {
        [DataMember]
        public long CompareValue { get; set; }

        [DataMember]
        public bool CompareEquals { get; set; } = true;
    }
}
