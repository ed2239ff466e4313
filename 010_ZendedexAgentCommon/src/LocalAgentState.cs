/*
 * Backs IAgentState with the local configuration manager. The platform id and the server
 * certificate thumbprint sit in the state store next to the agent id. The algorithm settings live
 * in memory only, and the certificate store comes from the service locator. Only Id is cached
 * after its first read; the other stored values go back to the configuration manager on every get
 * and set.
 */
using System;
using System.Collections.Immutable;
using Elderen;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Common
{
    /// <summary>
    /// The agent's identity and registration, kept in the local settings: the agent id is made
    /// once and kept in "agentstate"; the server URL is read from "agentconfig".
    /// </summary>
    [Export(typeof(IAgentState))]
    public sealed class LocalAgentState : IAgentState
    {
        private const string StateName = "agentstate";
        private readonly ILocalConfigurationManager _configuration;
        /// <summary>
        /// Guards _id, so concurrent first reads create and save only one id.
        /// </summary>
        private readonly object _sync = new object();
        private Guid? _id;

        public LocalAgentState(ILocalConfigurationManager configuration)
        {
            _configuration = configuration;
        }

        public Guid Id
        {
            get
            {
                lock (_sync)
                {
                    if (_id != null)
                        return _id.Value;
                    var state = _configuration.GetConfiguration(StateName, true);
                    // A missing or unparsable agentId is replaced with a new guid, which is
                    // written back to the store before it is cached.
                    if (!state.TryGetValue("agentId", out string id) || !Guid.TryParse(id, out Guid result))
                    {
                        result = Guid.NewGuid();
                        state.SetValue("agentId", result.ToString());
                    }
                    _id = result;
                    return result;
                }
            }
        }

        public Guid? PlatformId
        {
            // Stored as text. A missing or unparsable value reads as null, and setting null passes
            // null to SetValue.
            get => Guid.TryParse(_configuration.GetConfiguration(StateName, true).GetValue<string>("platformId"), out Guid id) ? id : (Guid?)null;
            set => _configuration.GetConfiguration(StateName, true).SetValue("platformId", value?.ToString());
        }

        public string CurrentServerCertificateThumbprint
        {
            get => _configuration.GetConfiguration(StateName, true).GetValue<string>("currentServerCertificateThumbprint");
            set => _configuration.GetConfiguration(StateName, true).SetValue("currentServerCertificateThumbprint", value);
        }

        /// <summary>
        /// The null-conditional call turns a null agentconfig store into a null URL. Unlike the
        /// state store reads, this call passes no true flag.
        /// </summary>
        public string TmsBaseUrl => _configuration.GetConfiguration("agentconfig")?.GetValue<string>("tmsBaseUrl");

        public IImmutableSet<Guid> AllowedClientItemSignatureAlgorithmIds { get; set; } = ImmutableHashSet<Guid>.Empty;

        public Guid? EventSignatureAlgorithmId { get; set; }

        public IImmutableList<Guid> InventoryHashAlgorithmIds { get; set; } = ImmutableList<Guid>.Empty;

        public IAgentCertificateStore AgentCertificates => ServiceLocation.Resolve<IAgentCertificateStore>();
    }
}
