/*
 * Integration tests drive the agent's local HTTPS web API, the AgentUtil tool and launchd job
 * creation against a running agent service in an AgentTestHost. Most tests first call
 * StartRegisteredAgent, which fixes the local web port and waits until the agent has registered
 * and fetched its two policies. The tests then talk to the agent over HTTP, through an
 * AgentController loaded from the AgentUtil build output, or by running AgentUtil as a separate
 * process. Success is judged by the agent's captured output and by its applicable policy set.
 * Shared state outside the host, such as an installed settings plist or an environment variable,
 * is saved first and restored in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Elderen;
using Elderen.Data.Contracts.Agent.Constants;
using Xunit;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Configuration;

namespace Zendedex.Agent.Tests
{
    public class LocalWebTests
    {
        /// <summary>
        /// Writes the port into the localwebconfig settings before StartService, so the local web
        /// API listens there once the service is up. It then waits until the agent has a platform
        /// id and exactly two applicable policies. It returns the item id of the single policy
        /// whose XML holds a RemoteScheduledClientCommandContract; Single throws if no policy or
        /// more than one matches.
        /// </summary>
        private static Guid StartRegisteredAgent(AgentTestHost host, int port)
        {
            host.Settings("localwebconfig").SetValue("tmsLocalWebPort", port);
            host.StartService();
            var manager = ServiceLocation.Resolve<IClientItemManager>();
            Assert.True(AgentTestHost.WaitFor(() => host.State.PlatformId != null && manager.ApplicablePolicies.Count == 2), host.Output.ToString());
            return manager.ApplicablePolicies.Values.Single(p => p.Xml.Contains("RemoteScheduledClientCommandContract")).ItemId;
        }

        [Fact]
        public void LocalWebApiAnswersFromTheRunningAgentAndRunsASchedule()
        {
            using var host = new AgentTestHost();
            var port = AgentTestHost.FreePort();
            var scheduleId = StartRegisteredAgent(host, port);
            // The certificate callback accepts any certificate the agent's HTTPS listener
            // presents, so the requests on localhost succeed; all relative paths below resolve
            // under /api/.
            using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
                { BaseAddress = new Uri($"https://localhost:{port}/api/") };

            Assert.Equal("true", http.GetStringAsync("registrations/IsRegistered").Result);
            Assert.Contains(scheduleId.ToString(), http.GetStringAsync("policies").Result);
            // A freshly started agent has no tasks, so the list serialises as an empty JSON array.
            Assert.Equal("[]", http.GetStringAsync("tasks").Result);

            // 011's AgentController, as AgentUtil's environment makes it (011 is never loaded beside the service).
            host.Settings("localwebconfig").SetValue("tmsLocalWebShared", "test");
            // The assembly is loaded from AgentUtil's Debug build output under the repository
            // root, so AgentUtil must be built before this test runs.
            var external = Assembly.LoadFrom(Path.Combine(AgentTestHost.RepositoryRoot, "AgentUtil", "bin", "Debug", "net10.0", "Zendedex.Agent.External.dll"));
            var factory = Activator.CreateInstance(external.GetType("Zendedex.Agent.External.ServiceModel.AgentControllerClientFactory"), ServiceLocation.Resolve<ILocalConfigurationManager>());
            var controller = (IAgentController)Activator.CreateInstance(external.GetType("Zendedex.Agent.External.AgentController"), factory);
            Assert.True(controller.IsRegistered);
            controller.Register();
            Assert.Contains("Signaling the registration process to start.", host.Output.ToString());

            // Sends a GET that carries a JSON body naming a file resource by its hash key; create
            // chooses whether an unknown key may be created under the name "tool".
            HttpResponseMessage Resolve(string key, bool create) => http.SendAsync(new HttpRequestMessage(HttpMethod.Get, "resources/Resolve")
            {
                Content = new StringContent($"{{\"resourceTypeId\":\"{ResourceTypes.File}\",\"resourceTypeKeyId\":\"{ResourceTypeKeys.Hash}\"," +
                    $"\"keyValues\":[\"{key}\"],\"createResource\":{(create ? "true" : "false")},\"newResourceName\":\"tool\"}}", Encoding.UTF8, "application/json")
            }).Result;
            var created = Resolve("a1", true);
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            // Resolving "a1" a second time without create must return the same body as the call
            // that created it.
            Assert.Equal(created.Content.ReadAsStringAsync().Result, Resolve("a1", false).Content.ReadAsStringAsync().Result);
            // "b2" was never created and create is false, so the resource is not found.
            Assert.Equal(HttpStatusCode.NotFound, Resolve("b2", false).StatusCode);

            // recordRun=true is passed through to the schedule run; the run itself is confirmed
            // only by the command's line in the agent output.
            Assert.True(http.PostAsync($"scheduleprocessor?scheduleId={scheduleId}&recordRun=true", null).Result.IsSuccessStatusCode);
            Assert.True(AgentTestHost.WaitFor(() => host.Output.ToString().Contains("Running client command \"Remove-SuccessfulBitsUploads\"")), host.Output.ToString());

            // The update endpoint fetches the applicable policies again: one taken off the server goes.
            File.Delete(Path.Combine(host.ServerData.FullName, "policies", "remove-successful-uploads-daily.xml"));
            // EnsureSuccessStatusCode throws on a failing status. The count then drops from two to
            // one once the refetch has dropped the deleted policy.
            http.GetAsync("policies/UpdateApplicablePolicies").Result.EnsureSuccessStatusCode();
            Assert.True(AgentTestHost.WaitFor(() => ServiceLocation.Resolve<IClientItemManager>().ApplicablePolicies.Count == 1), host.Output.ToString());
        }

        [Fact]
        public void LocalControlAnswersBeforeAServerIsSet()
        {
            // The host has no server, and the agent gets a certificate whose subject is its own
            // id. It must still report itself as not registered rather than fail.
            using var host = new AgentTestHost(withServer: false);
            host.State.AgentCertificates.Certificate = SignatureValidationTests.NewCertificate("CN=" + host.State.Id);
            Assert.False(ServiceLocation.Resolve<ILocalControl>().IsRegistered());
        }

        [Fact]
        public void AgentUtilAsksTheRunningServiceToRunASchedule()
        {
            // AgentUtil reads the local web settings where the installed agent keeps them.
            var settings = new FileInfo("/Library/Application Support/Zendedex/Agent/localwebconfig.plist");
            // Whatever plist an installed agent already keeps is saved so the finally block can
            // put it back; null means there was none.
            var saved = settings.Exists ? File.ReadAllText(settings.FullName) : null;
            using var host = new AgentTestHost();
            var port = AgentTestHost.FreePort();
            try
            {
                var scheduleId = StartRegisteredAgent(host, port);
                Directory.CreateDirectory(settings.DirectoryName);
                // The plist carries the test's port and the shared value "test", the same value
                // the first test sets through tmsLocalWebShared.
                File.WriteAllText(settings.FullName, "<plist version=\"1.0\"><dict><key>tmsLocalWebPort</key><integer>" + port +
                    "</integer><key>tmsLocalWebShared</key><string>test</string></dict></plist>");

                var agentUtil = Path.Combine(AgentTestHost.RepositoryRoot, "AgentUtil", "bin", "Debug", "net10.0", "AgentUtil.dll");
                using var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{agentUtil}\" -scheduleId {scheduleId} -recordRun true") { RedirectStandardOutput = true });
                // Standard output is read to its end before WaitForExit, because a child process
                // blocks once a full redirected pipe is never drained.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();

                Assert.True(process.ExitCode == 0, output);
                Assert.Contains($"Asked the agent service to run schedule {scheduleId}", output);
                Assert.True(AgentTestHost.WaitFor(() => host.Output.ToString().Contains("Running client command \"Remove-SuccessfulBitsUploads\"")), host.Output.ToString());
            }
            finally
            {
                // Deletes the plist if there was none before, otherwise writes back the saved
                // text.
                if (saved == null) settings.Delete(); else File.WriteAllText(settings.FullName, saved);
            }
        }
        [Fact]
        public void LogonTriggerBecomesALoadedLaunchdJobThatRunsAgentUtilUntilThePolicyIsRemoved()
        {
            // MACOS_STUB_STORE points the macOS commands at a fresh temporary folder; launchd jobs
            // show up as loaded by appearing under its launchd subfolder.
            var store = Directory.CreateTempSubdirectory("macos-store-");
            var savedStore = Environment.GetEnvironmentVariable("MACOS_STUB_STORE");
            Environment.SetEnvironmentVariable("MACOS_STUB_STORE", store.FullName);
            try
            {
                using var host = new AgentTestHost();
                var policyId = Guid.NewGuid();
                var policyFile = Path.Combine(host.ServerData.FullName, "policies", "logon.xml");
                var sample = File.ReadAllText(Path.Combine(host.ServerData.FullName, "policies", "remove-successful-uploads-daily.xml"));
                // Cuts out the sample's first whole Trigger element, from "<Trigger " through its
                // closing tag. The WriteAllText below swaps that element for a LogonTrigger with
                // nil boundaries, and swaps the sample's fixed GUID for policyId.
                var trigger = sample.Substring(sample.IndexOf("<Trigger ", StringComparison.Ordinal));
                trigger = trigger.Substring(0, trigger.IndexOf("</Trigger>", StringComparison.Ordinal) + "</Trigger>".Length);
                File.WriteAllText(policyFile, sample.Replace("5b7c9d1e-2f3a-4b5c-8d6e-7f8091a2b3c4", policyId.ToString())
                    .Replace(trigger, "<Trigger i:type=\"LogonTrigger\"><EndBoundary i:nil=\"true\" /><Repetition i:nil=\"true\" /><StartBoundary i:nil=\"true\" /></Trigger>"));
                var label = $"com.zendedex.agent.{policyId}.trigger.logon";
                // The LaunchAgents path is relative, so GetFullPath places it under the current
                // working directory.
                var plist = Path.GetFullPath(Path.Combine("Library", "LaunchAgents", label + ".plist"));
                var loaded = Path.Combine(store.FullName, "launchd", label + ".plist");

                host.StartService();
                Assert.True(AgentTestHost.WaitFor(() => File.Exists(loaded)), host.Output.ToString());
                var text = File.ReadAllText(plist);
                Assert.Contains("<string>AgentUtil</string>", text);
                // The id must appear as the plist string right after -scheduleId, on the next line
                // and three tabs deep.
                Assert.Contains($"<string>-scheduleId</string>{Environment.NewLine}\t\t\t<string>{policyId}</string>", text);

                File.Delete(policyFile);
                ServiceLocation.Resolve<IClientItemManager>().UpdateApplicablePolicies();
                // Deleting the policy and refetching must unload the job from the store and delete
                // its plist file.
                Assert.True(AgentTestHost.WaitFor(() => !File.Exists(loaded) && !File.Exists(plist)), host.Output.ToString());
            }
            finally
            {
                Environment.SetEnvironmentVariable("MACOS_STUB_STORE", savedStore);
            }
        }
    }
}
