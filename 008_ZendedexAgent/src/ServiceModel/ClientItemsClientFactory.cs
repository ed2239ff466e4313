using System;
using System.Security.Cryptography.X509Certificates;

using Zendedex.Agent.Common;
using Zendedex.Agent.Common.ServiceModel;
using Elderen.Data.Contracts.Agent.Services;
using Zendedex.Agent.Common.Runtime;
using Unity;
using Zendedex.Agent.Common.Configuration;

namespace Zendedex.Agent.ServiceModel
{
    [Export(typeof(IClientItemsFactory))]
    public sealed class ClientItemsClientFactory : IClientItemsFactory
    {
        private IAgentState _agentState;
        private IServerCertificateValidatorFactory _certValidatorFactory;
        /// <summary>
        /// Default limit of 33554432 bytes (32 MiB), used when the agent configuration has no
        /// override.
        /// </summary>
        private readonly long _maxReceivedMessageSize = 32 * 1024 * 1024;


        /// <summary>
        /// Constructor.
        /// Throws ArgumentNullException if anything is null.
        /// </summary>
        [InjectionConstructor]
        public ClientItemsClientFactory(IAgentState agentState, IServerCertificateValidatorFactory certValidatorFactory, ILocalConfigurationManager localConfigurationManager)
        {
            _agentState = agentState ?? throw new ArgumentNullException(nameof(agentState));
            _certValidatorFactory = certValidatorFactory ?? throw new ArgumentNullException(nameof(certValidatorFactory));
            if (localConfigurationManager == null) throw new ArgumentNullException(nameof(localConfigurationManager));

            // A missing "agentconfig" section or a missing key keeps the default size; a
            // configured value replaces it without any range check.
            var agentConfig = localConfigurationManager.GetConfiguration("agentconfig");
            if (null != agentConfig)
                if (agentConfig.TryGetValue("wcfMaxReceiveMessageSize", out long max)) _maxReceivedMessageSize = max;
        }

        /// <summary>
        /// Creates an instance of IClientItems2.
        /// 
        /// The caller should call Close on this instance if the call to the service succeeds,
        /// and abort if an error occurs.  Close should not be called inside a using block for this reason.
        /// 
        /// Calls to the client may fail due to incorrect credentials or the service being temporarily unavailable.
        /// </summary>
        public IClientItems2 Create()
        {
            return ClientItems2Client.CreateClient(new Uri(new Uri(_agentState.TmsBaseUrl), "Agent/"), _agentState.Id, _agentState.AgentCertificates.Certificate, _certValidatorFactory.Create(), _maxReceivedMessageSize);
        }
    }
}
