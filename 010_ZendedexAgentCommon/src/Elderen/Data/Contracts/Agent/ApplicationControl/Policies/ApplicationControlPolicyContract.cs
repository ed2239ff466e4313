/*
 * An agent-wide client item contract made of five lists of Guids, each holding item ids of other
 * client items that the policy refers to.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.ApplicationControl.Policies
{
    /// <summary>An application-control policy: the actions it applies and the filters it is scoped by.</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ApplicationControlPolicyContract : BaseClientItemContract
    {
        /// <summary>
        /// None of the five lists has an initializer, so each is null on a new instance and after
        /// reading XML that omits it; code reading these lists has to allow for null.
        /// </summary>
        [DataMember]
        public List<Guid> ApplicationActionIds { get; set; }

        [DataMember]
        public List<Guid> ChildApplicationActionIds { get; set; }

        [DataMember]
        public List<Guid> ManditoryFilterIds { get; set; }

        [DataMember]
        public List<Guid> PositiveFileFilterIds { get; set; }

        [DataMember]
        public List<Guid> NegativeFileFilterIds { get; set; }
    }
}
