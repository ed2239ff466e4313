using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.Principals;

namespace Elderen.Data.Contracts.Agent.LocalSecurity
{
    /// <summary>
    /// A local group the agent keeps in place (client item): the users it must and must not hold,
    /// by relative id (built-in), by name or relative id (provisioned) and by SID.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ProvisionedUserGroupResourceContract : BaseClientItemContract
    {
        [DataMember]
        public string AccountName { get; set; }

        /// <summary>0: found by name, created when missing; else the existing group's relative id.</summary>
        [DataMember]
        public int RelativeId { get; set; }

        /// <summary>Members not included are removed (unless JIT-managed).</summary>
        [DataMember]
        public bool ExactMembership { get; set; }

        [DataMember]
        public List<PrincipalContract> IncludeBuiltinUsers { get; set; } = new List<PrincipalContract>();

        [DataMember]
        public List<PrincipalContract> ExcludeBuiltinUsers { get; set; } = new List<PrincipalContract>();

        [DataMember]
        public List<PrincipalContract> IncludeProvisionedUsers { get; set; } = new List<PrincipalContract>();

        [DataMember]
        public List<PrincipalContract> ExcludeProvisionedUsers { get; set; } = new List<PrincipalContract>();

        [DataMember]
        public List<PrincipalContract> IncludeUsers { get; set; } = new List<PrincipalContract>();

        [DataMember]
        public List<PrincipalContract> ExcludeUsers { get; set; } = new List<PrincipalContract>();
    }
}
