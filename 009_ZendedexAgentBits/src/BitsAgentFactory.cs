/*
 * Factory the Export attribute registers as "BitsAgentFactory" for IAgentHostedFactory; Unity
 * fills the constructor. Each Create returns a new BitsAgent with the same logger and
 * configuration manager. BitsService stays one per process, so agents made this way share a single
 * service.
 */
using Elderen.Diagnostics;
using Zendedex.Logging;
using System;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;
using Unity;

namespace Zendedex.Agent.Bits
{
    [Export("BitsAgentFactory", typeof(IAgentHostedFactory))]
    public sealed class BitsAgentFactory : IAgentHostedFactory
    {
        private IApplicationLog _logger;
        private ILocalConfigurationManager _localConfiguration;

        [InjectionConstructor]
        public BitsAgentFactory(IApplicationLog logger, ILocalConfigurationManager localConfiguration)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _localConfiguration = localConfiguration ?? throw new ArgumentNullException(nameof(localConfiguration));
        }

        public IAgentHosted Create()
        {
            return new BitsAgent(_logger, _localConfiguration);
        }
    }
}
