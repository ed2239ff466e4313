/*
 * Creates a new TimerScheduleManager on every Create call, exported by name as an agent-hosted
 * factory.
 */
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.Scheduling;
using Zendedex.Agent.Common.TaskScheduler;

namespace Zendedex.Agent.TaskScheduler
{
	[Export("TimerScheduleManagerFactory", typeof(IAgentHostedFactory))]
    public sealed class TimerScheduleManagerFactory : IAgentHostedFactory
    {
        public IAgentHosted Create()
        {
            // Instances share one static plist lock, but each cancels only its own runs.
            return new TimerScheduleManager();
        }
    }
}
