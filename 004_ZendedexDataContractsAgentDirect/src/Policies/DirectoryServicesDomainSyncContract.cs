/*
 * A client-item contract carrying one domain's sync settings: its DNS name and domain id, a
 * credential reference, a default LDAP query, and per-schema-class mappings. All members are data
 * members, so they travel when the contract is serialized.
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.Policies {
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.Serialization;

    using Elderen.Collections.ObjectModel;
    using Elderen.Data.Contracts.Agent.ClientItems;
    using Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses;

    [Guid("95ad67f8-c410-4c96-be6c-d43662f6ec4a")]
    [DataContract(Namespace = "http://schemas.example/dc/Agent/DirectoryServices/Policies/")]
    public sealed class DirectoryServicesDomainSyncContract : BaseClientItemContract {
        [DataMember]
        public string DnsName { get; set; }

        [DataMember]
        public Guid DomainId { get; set; }

        [DataMember]
        public Guid CredentialId { get; set; }

        [DataMember]
        public string DefaultLdapQuery { get; set; }

        /// <summary>
        /// Keyed through IKeyedByString by each DirectoryClassMapping's SchemaClassName; the public
        /// setter can replace the collection or leave it null.
        /// </summary>
        [DataMember]
        public ObservableStringKeyedCollection<DirectoryClassMapping> Mappings { get; set; }
    }
}
