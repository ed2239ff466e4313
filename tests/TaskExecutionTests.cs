/*
 * Tests task execution end to end and the client command runner on its own. The first test writes
 * pending task files into the management server data directory and starts the service. It then
 * polls the per-agent status files until each task has two states: Scheduled then Completed for a
 * known command, or Scheduled then Canceled with an error for an unknown command id. The second
 * test resolves the engine from the container to check its default poll interval. It then drives
 * InstalledClientCommandRunner over a fake item manager holding three contracts, one of which is
 * backed by RunnerTestEchoCommand at the end of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Parameters;
using Unity;
using Xunit;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Commands;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.TaskExecution;
using Zendedex.Stubs.ManagementServer;

namespace Zendedex.Agent.Tests
{
    public class TaskExecutionTests
    {
        [Fact]
        public void PendingTasksRunAndAreReportedScheduledThenCompletedOrCanceledWithTheError()
        {
            using var host = new AgentTestHost();
            var known = AddTask(host, ScheduleTests.RemoveSuccessfulUploadsId);
            var unknownCommandId = Guid.NewGuid();
            var unknown = AddTask(host, unknownCommandId);
            host.StartService();

            // Both tasks must reach two status entries. On failure, the captured host output
            // becomes the assertion message.
            Assert.True(AgentTestHost.WaitFor(() => States(host, known).Count == 2 && States(host, unknown).Count == 2, 60), host.Output.ToString());
            Assert.Equal(new[] { RemoteTaskInstanceState.Scheduled, RemoteTaskInstanceState.Completed }, States(host, known).Select(s => s.InstanceState));
            Assert.Equal(new[] { RemoteTaskInstanceState.Scheduled, RemoteTaskInstanceState.Canceled }, States(host, unknown).Select(s => s.InstanceState));
            // Index 1 is the second, final status, which for the unknown command carries the error
            // text.
            Assert.Contains($"The client command {unknownCommandId} is not known.", States(host, unknown)[1].ExceptionMessage);
            Assert.Null(States(host, known)[1].ExceptionMessage);
            Assert.Contains($"Running client command \"Remove-SuccessfulBitsUploads\" ({ScheduleTests.RemoveSuccessfulUploadsId})", host.Output.ToString());
            Assert.Contains($"The client command {unknownCommandId} is not known.", host.Output.ToString());
        }

        [Fact]
        public void CommandRunnerFindsTheInstalledCommandByVerbAndNounAndRefusesOtherItems()
        {
            using var host = new AgentTestHost(withServer: false);
            // With no agentconfig settings the engine polls at the default interval.
            var engine = (TaskExecutionEngine)Elderen.ServiceLocation.DefaultUnityContainer.Resolve<IAgentHostedFactory>("TaskExecutionEngineFactory").Create();
            // 300000 ms, five minutes.
            Assert.Equal(300000, engine.PollIntervalMs);
            Assert.DoesNotContain("Error reading polling interval", host.Output.ToString());
            var echo = Guid.NewGuid();
            var unnamed = Guid.NewGuid();
            var policy = Guid.NewGuid();
            // The echo contract uses "get" and "RUNNERTESTECHO" against the attribute's "Get" and
            // "RunnerTestEcho", so the lookup must match case-insensitively. The second names a
            // command with no installed class, and the third is not a ClientCommandContract at
            // all.
            var items = new IClientItemContract[]
            {
                new ClientCommandContract { ItemId = echo, VerbName = "get", NounName = "RUNNERTESTECHO" },
                new ClientCommandContract { ItemId = unnamed, VerbName = "Get", NounName = "NoSuchCommand" },
                new RemoteScheduledClientCommandContract { ItemId = policy, Name = "not a command" }
            };
            var runner = new InstalledClientCommandRunner(Fake<IClientItemManager>.Of(items));

            // Text goes in and comes back under the Echo parameter.
            var output = runner.Run(echo, new ParameterValueCollection { new ParameterValue("Text", "hello") }, CancellationToken.None);
            Assert.True(output.TryGetParameterValue("Echo", out string text));
            Assert.Equal("hello", text);

            // The error names the missing command in Verb-Noun form.
            Assert.Contains("\"Get-NoSuchCommand\"", Assert.Throws<InvalidOperationException>(() => runner.Run(unnamed, null, CancellationToken.None)).Message);
            Assert.Contains("is not a client command", Assert.Throws<InvalidOperationException>(() => runner.Run(policy, null, CancellationToken.None)).Message);
        }

        private static PendingTaskExecutionInstance AddTask(AgentTestHost host, Guid commandId)
        {
            // Input is an empty collection rather than null.
            var task = new PendingTaskExecutionInstance { InstanceId = Guid.NewGuid(), CommandId = commandId, Input = new ParameterValueCollection() };
            // Each pending task is its own file, tasks/<InstanceId>.xml, under the server data
            // directory.
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "tasks", task.InstanceId + ".xml"), task);
            return task;
        }

        private static List<TaskExecutionInstanceStatus> States(AgentTestHost host, PendingTaskExecutionInstance task)
        {
            // Status files are kept per agent: task-status/<agent id>/<instance id>.xml.
            var path = Path.Combine(host.ServerData.FullName, "task-status", host.State.Id.ToString(), task.InstanceId + ".xml");
            try
            {
                // Keeps only each entry's Status, in file order.
                return ManagementData.ReadFile<List<TaskStatusEntry>>(path).Select(e => e.Status).ToList();
            }
            catch (Exception)
            {
                // Not there yet, or being written by the stand-in right now.
                return new List<TaskExecutionInstanceStatus>();
            }
        }
    }

    /// <summary>An installed client command for the runner test: returns its Text input as Echo.</summary>
    [ClientCommand("Get", "RunnerTestEcho")]
    public sealed class RunnerTestEchoCommand : IClientCommand
    {
        public ParameterValueCollection Run(ParameterValueCollection inputParameters, CancellationToken cancellationToken)
        {
            // The Boolean result is ignored, so a missing Text input is not treated as an error
            // here.
            inputParameters.TryGetParameterValue("Text", out string text);
            return new ParameterValueCollection { new ParameterValue("Echo", text) };
        }
    }
}
