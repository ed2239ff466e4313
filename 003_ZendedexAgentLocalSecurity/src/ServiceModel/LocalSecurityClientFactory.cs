using System;
using System.ServiceModel;
using Elderen.Data.Contracts.Agent.LocalSecurity.Services;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.LocalSecurity.ServiceModel
{
    /// <summary>
    /// Creates the WCF client using our endpoint bindings.
    /// </summary>
    [Export(typeof(ILocalSecurityClientFactory))]
    public sealed class LocalSecurityClientFactory : ILocalSecurityClientFactory
    {
        private readonly IAgentState _agentState;
        private readonly IServerCertificateValidatorFactory _certValidatorFactory;
        /// <summary>
        /// The default limit is 32 MiB (32 × 1024 × 1024 bytes); the agentconfig setting can
        /// override it.
        /// </summary>
        private readonly long _maxReceivedMessageSize = 33554432;

        /// <summary>Initializes a new instance of the <see cref="LocalSecurityClientFactory" /> class.</summary>
        /// <param name="agentState">State of the agent.</param>
        /// <param name="certValidatorFactory">Factory for creating instances of X509CertificateValidator that use the server certificates specified in the agent configuration. If none are specified our own certificate must be returned by the service.</param>
        /// <param name="localConfigurationManager">The local configuration manager.</param>
        [Unity.InjectionConstructor]
        public LocalSecurityClientFactory(IAgentState agentState, IServerCertificateValidatorFactory certValidatorFactory, ILocalConfigurationManager localConfigurationManager)
        {
            _agentState = agentState ?? throw new ArgumentNullException(nameof(agentState));
            _certValidatorFactory = certValidatorFactory ?? throw new ArgumentNullException(nameof(certValidatorFactory));

            if (localConfigurationManager == null)
            {
                throw new ArgumentNullException(nameof(localConfigurationManager));
            }

            // A missing configuration keeps the default size and is not treated as an error.
            var configuration = localConfigurationManager.GetConfiguration("agentconfig");

            if (configuration == null)
            {
                return;
            }

            if (configuration.TryGetValue("wcfMaxReceivedMessageSize", out long value))
            {
                _maxReceivedMessageSize = value;
            }
        }

        /// <summary>Initializes a new instance of the <see cref="LocalSecurityClientFactory" /> class.</summary>
        public LocalSecurityClientFactory()
            : this(Elderen.ServiceLocation.Resolve<IAgentState>(), Elderen.ServiceLocation.Resolve<IServerCertificateValidatorFactory>(), Elderen.ServiceLocation.Resolve<ILocalConfigurationManager>())
        {
        }

        /// <summary>Creates an instance of ILocalSecurity.</summary>
        public ILocalSecurity Create()
        {
            // The trailing slash in "Agent/" makes "LocalSecurity2.svc" resolve beneath it.
            // TmsBaseUrl itself needs a trailing slash too, or its last segment is replaced.
            var agentBaseUrl = new Uri(new Uri(_agentState.TmsBaseUrl), "Agent/");
            // A new validator and client are created on each call; the caller opens the client and
            // disposes of it.
            return LocalSecurityClient2.CreateClient(agentBaseUrl, _agentState.AgentCertificates.Certificate, _certValidatorFactory.Create(), _maxReceivedMessageSize);
        }
    }
}
