using System.Runtime.Serialization;

namespace Elderen.Data.Contracts.Agent.Principals
{
    /// <summary>
    /// A user named by what the server knows of it: its account name, its relative id (0 when
    /// unknown) or its SID ("S-1-…").
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class PrincipalContract : BaseContract
    {
        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public int RelativeId { get; set; }

        [DataMember]
        public string Sid { get; set; }
    }
}
