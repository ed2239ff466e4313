/*
 * Data contract for one named section: the parameter values that go together into the local
 * configuration that Name refers to.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent;
using Elderen.Parameters;

namespace Zendedex.Data.Contracts.Agent.Configuration.Mac
{
    /// <summary>
    /// Values for one local configuration (e.g. "agentconfig").
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class MacAgentConfigurationSection
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public List<ParameterValue> Values { get; set; }
    }
}
