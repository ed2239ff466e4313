using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.ApplicationControl.Policies
{
    /// <summary>Application-control settings; among several, the lowest Priority wins.</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class ApplicationControlConfigPolicyContract : BaseClientItemContract
    {
        [DataMember]
        public int Priority { get; set; }

        /// <summary>Minutes between sends of application-control events; 0 keeps the current interval.</summary>
        [DataMember]
        public int IntervalEvents { get; set; }
    }
}
