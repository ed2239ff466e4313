/*
 * Exercises agent service start-up and script timeouts. The first test starts the service in a
 * host with no server and checks the resolved schedule manager type. After disposing the host, it
 * searches the captured output for the start and stop messages of each hosted part and agent. The
 * second runs a shell script that backgrounds a sleep and writes its process id to a temp file,
 * then checks that a timeout or a cancellation leaves that child process gone.
 */
using System;
using System.IO;
using System.Threading;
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
            // The log is read only after the host is disposed, so the stopping messages asserted
            // below are in it.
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

        [Fact]
        public void AScriptPastItsTimeoutOrCancelledIsKilledWithWhatItStarted()
        {
            string pidFile = Path.GetTempFileName();
            // `$!` is the id of the backgrounded sleep, and `wait` holds the script open until
            // that sleep ends, so the script outlives any timeout unless something kills it.
            string script = $"sleep 300 & echo $! > '{pidFile}'; wait";
            bool Gone()
            {
                // The third field of /proc/<pid>/stat is the process state, and "Z" counts as
                // gone. An IOException, such as the /proc entry being absent, also counts as gone.
                try { return File.ReadAllText($"/proc/{File.ReadAllText(pidFile).Trim()}/stat").Split(' ')[2] == "Z"; }
                catch (IOException) { return true; }
            }

            // A 1000 ms timeout against a 300 second sleep makes Run return false.
            Assert.False(Common.Script.Run(script, 1000, CancellationToken.None));
            Assert.True(AgentTestHost.WaitFor(Gone, 5));
            // The token fires after 1000 ms, well before the 60000 ms timeout, so cancellation
            // rather than the timeout ends the run.
            using (var cancel = new CancellationTokenSource(1000))
                Assert.Throws<OperationCanceledException>(() => Common.Script.Run(script, 60000, cancel.Token));
            Assert.True(AgentTestHost.WaitFor(Gone, 5));
            File.Delete(pidFile);
        }
    }
}
