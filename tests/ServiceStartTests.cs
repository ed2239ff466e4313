using Elderen;
using Xunit;
using Zendedex.Agent.Common.TaskScheduler;

namespace Zendedex.Agent.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void ServiceStartsTheInstalledAgentsAndHostedPartsAndStopsThem()
        {
            var host = new AgentTestHost(withServer: false);
            using (host)
            {
                host.StartService();
                Assert.IsType<TaskScheduler.TimerScheduleManager>(ServiceLocation.Resolve<IScheduleManager>());
            }

            var log = host.Output.ToString();
            Assert.Contains("Started \"TimerScheduleManager\"", log);
            Assert.Contains("Started \"TaskExecutionEngine\"", log);
            foreach (var agent in new[] { "Core Agent starting...", "Core Agent stopping...", "Starting File Inventory Agent...", "File Inventory Agent stopping...",
                "Application Control Agent starting...", "Application Control Agent stopping..." })
                Assert.Contains(agent, log);
            Assert.Contains("Stopped \"TaskExecutionEngine\"", log);
            Assert.Contains("The tmsBaseUrl value is not set", log);
        }
    }
}
