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
            string log;
            using (var host = new AgentTestHost(withServer: false))
            {
                host.StartService();
                Assert.IsType<TaskScheduler.TimerScheduleManager>(ServiceLocation.Resolve<IScheduleManager>());
                host.Dispose();
                log = host.Output.ToString();
            }

            Assert.Contains("Started \"TimerScheduleManager\"", log);
            Assert.Contains("Started \"TaskExecutionEngine\"", log);
            Assert.Contains("Core Agent starting...", log);
            Assert.Contains("Core Agent stopping...", log);
            Assert.Contains("Stopped \"TaskExecutionEngine\"", log);
            Assert.Contains("The tmsBaseUrl value is not set", log);
        }
    }
}
