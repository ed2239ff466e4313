using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.LocalSecurity
{
    /// <summary>
    /// A local user the agent keeps in place (client item). The password itself is fetched from the
    /// server (RequestPassword) when PasswordHash differs from the stored one.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ProvisionedUserResourceContract : BaseClientItemContract
    {
        [DataMember]
        public string AccountName { get; set; }

        /// <summary>0: found by name, created when missing; else the existing account's relative id.</summary>
        [DataMember]
        public int RelativeId { get; set; }

        [DataMember]
        public string AccountFullName { get; set; }

        /// <summary>Base64 hash of the provisioned password; empty for none.</summary>
        [DataMember]
        public string PasswordHash { get; set; }

        /// <summary>Account flags (2 = disabled).</summary>
        [DataMember]
        public uint AccountFlags { get; set; }
    }
}
