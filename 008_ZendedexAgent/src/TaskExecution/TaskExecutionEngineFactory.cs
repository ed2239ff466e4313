/*
 * Creates TaskExecutionEngine instances for the agent host. Any null registration factory, command
 * runner or agent controller is resolved from ServiceLocation instead, while the configuration
 * manager and log are kept as given. Each Create builds a fresh
 * DefaultTaskExecutionEngineConfiguration over the configuration manager, plus a new engine that
 * shares the factory's other dependencies.
 */
using Elderen;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.Commands;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Logging;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.ServiceModel;
using Unity;

namespace Zendedex.Agent.TaskExecution
{
    [Export("TaskExecutionEngineFactory", typeof(IAgentHostedFactory))]
    public class TaskExecutionEngineFactory : IAgentHostedFactory
    {
        private readonly ILocalConfigurationManager _configurationManager;
        private readonly IAgentRegistrationFactory _agentRegistrationFactory;
        private readonly IClientCommandRunner _commandRunner;
        private readonly IAgentController _agentController;
        private readonly IApplicationLog _log;

        public TaskExecutionEngineFactory(ILocalConfigurationManager configurationManager, IAgentRegistrationFactory agentRegistrationFactory,
            IClientCommandRunner commandRunner, IAgentController agentController, IApplicationLog log)
        {
            _configurationManager = configurationManager;
            _agentRegistrationFactory = agentRegistrationFactory ?? ServiceLocation.Resolve<IAgentRegistrationFactory>();
            _commandRunner = commandRunner ?? ServiceLocation.Resolve<IClientCommandRunner>();
            // A null agentController has to be resolved here, because the engine constructor
            // throws ArgumentNullException for it.
            _agentController = agentController ?? ServiceLocation.Resolve<IAgentController>();
            _log = log;
        }

        public IAgentHosted Create()
        {
            var config = new DefaultTaskExecutionEngineConfiguration(_configurationManager);

            return new TaskExecutionEngine(config, _agentRegistrationFactory, _commandRunner, _agentController, _log);
        }

    }
}
