using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.ClientItems
{
    /// <summary>A client command item: the command class is the one marked with this verb and noun.</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ClientCommandContract : BaseClientItemContract
    {
        [DataMember]
        public string VerbName { get; set; }

        [DataMember]
        public string NounName { get; set; }
    }
}
