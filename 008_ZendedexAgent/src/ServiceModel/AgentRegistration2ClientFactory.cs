/*
 * Supplies IAgentRegistration2 clients to the agent. Each Create call builds a new
 * AgentRegistration2Client from the agent's current TMS base URL and certificate, with a fresh
 * server certificate validator. The maximum received message size is fixed at construction: it is
 * 32 MB unless the agentconfig section supplies wcfMaxReceivedMessageSize.
 */
using Elderen.Data.Contracts.Agent.Services;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.ServiceModel;
using System;
using Unity;

namespace Zendedex.Agent.ServiceModel
{
    [Export(typeof(IAgentRegistrationFactory))]
    public sealed class AgentRegistration2ClientFactory : IAgentRegistrationFactory
    {
        private readonly IAgentState _agentState;
        private readonly IServerCertificateValidatorFactory _certValidatorFactory;
        private readonly long _maxReceivedMessageSize = 32L * 1024L * 1024L; // 32 MB soft max message size.  Can be altered in local agent config

        [InjectionConstructor]
        public AgentRegistration2ClientFactory(IAgentState agentState, IServerCertificateValidatorFactory certValidatorFactory, ILocalConfigurationManager localConfigurationManager)
        {
            _agentState = agentState ?? throw new ArgumentNullException(nameof(agentState));
            _certValidatorFactory = certValidatorFactory ?? throw new ArgumentNullException(nameof(certValidatorFactory));
            if (localConfigurationManager == null) throw new ArgumentNullException(nameof(localConfigurationManager));
            // If the section is null, or TryGetValue reports false, the 32 MB default stays.
            var agentConfig = localConfigurationManager.GetConfiguration("agentconfig");
            if (agentConfig != null)
            {                
                if (agentConfig.TryGetValue<long>( "wcfMaxReceivedMessageSize", out long wcfMaxMsgSize))
                    _maxReceivedMessageSize = wcfMaxMsgSize;                
            }            
        }

        public IAgentRegistration2 Create()
        {
            return AgentRegistration2Client.CreateClient(new Uri(new Uri(_agentState.TmsBaseUrl), "Agent/"), //Use the Agent sub-uri so that certificates will be used
                _agentState.AgentCertificates.Certificate, _certValidatorFactory.Create(), _maxReceivedMessageSize);
        }
    }
}
