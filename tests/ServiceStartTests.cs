using System;
using System.IO;
using Elderen;
using Unity;
using Xunit;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.Service;
using Zendedex.Agent.Common.TaskScheduler;

namespace Zendedex.Agent.Tests
{
    public class ServiceStartTests
    {
        private sealed class TemporaryEnvironment : IAgentEnvironment
        {
            public DirectoryInfo ProgramDataDirectory { get; } = Directory.CreateTempSubdirectory("zendedex-config-");

            public DirectoryInfo LogFileDirectory => ProgramDataDirectory;

            public void Initialize() { }

            public void Shutdown() { }
        }

        [Fact]
        public void ServiceStartsTheInstalledAgentsAndHostedPartsAndStopsThem()
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                AgentEnvironment.Initialize(false, "tests");
                ServiceLocation.DefaultUnityContainer.RegisterInstance<IAgentEnvironment>(new TemporaryEnvironment());

                var service = ServiceLocation.DefaultUnityContainer.Resolve<IAgentService>();
                service.Start();
                Assert.IsType<TaskScheduler.TimerScheduleManager>(ServiceLocation.Resolve<IScheduleManager>());
                service.Stop();
            }
            finally
            {
                Console.SetOut(console);
            }

            var log = output.ToString();
            Assert.Contains("Started \"TimerScheduleManager\"", log);
            Assert.Contains("Started \"TaskExecutionEngine\"", log);
            Assert.Contains("Core Agent starting...", log);
            Assert.Contains("Core Agent stopping...", log);
            Assert.Contains("Stopped \"TaskExecutionEngine\"", log);
        }
    }
}
