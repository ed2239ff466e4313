using Zendedex.Agent.Common.Configuration;

namespace Zendedex.Agent.TaskExecution
{
    /// <summary>
    /// Provides access to configuration-defined operating parameters for task execution processing.
    /// </summary>
    public sealed class DefaultTaskExecutionEngineConfiguration : ITaskExecutionEngineConfiguration
    {
        private readonly ILocalConfigurationManager _configurationManager;

        public DefaultTaskExecutionEngineConfiguration(ILocalConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
        }

        private const int _defaultServerPollIntervalMs = 300000; // 300000ms = 5m

        /// <summary>
        /// Gets the server poll interval ms.
        /// </summary>
        /// <value>The server poll interval ms.</value>
        public int ServerPollIntervalMs
        {
            get
            {
                // Read again on each get, so a changed configuration value applies without a
                // restart; with no configured value the default of 300000 ms (5 minutes) is used.
                int interval = _defaultServerPollIntervalMs;
                IConfiguration mainConfig = _configurationManager.GetConfiguration("agentconfig");

                IConfigurationRef<int> intervalRef = mainConfig?.TryGetValue<int>("tmsImmediateTaskExecutionPollingIntervalMs");
                // A configured value is used as is, with no range check; zero or a negative number
                // passes through.
                if (intervalRef != null)
                interval = intervalRef.Value;

                return interval;
            }
        }
    }
}
