/*
 * Starts the installed child agents and keeps this machine registered with a server on a
 * background worker. Start creates and starts each installed agent type, hooks the registration
 * work to the worker and runs it at once. A timer tick, a call to Register or a network address
 * change (after a 60 second delay) each sends one AgentRegistration built from collected system
 * data, the running agents and any install code. The reply is then applied: it stores the platform
 * id, clears the install code, records server certificates, applies policies, stores an encrypted
 * shared secret and raises Registered. Registration state lives in the shared AgentState, and the
 * running agents are kept in _agents, which Stop swaps out before stopping them in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using Elderen;
using Elderen.Data.Contracts.Agent;
using Elderen.Diagnostics;
using Elderen.Extensions;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Exceptions;
using Zendedex.Agent.Common.Inventory;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Logging;
using Zendedex.Agent.Common.ServiceModel;
using Zendedex.Agent.Common.Threading;
using Zendedex.Data.Contracts.Agent;

namespace Zendedex.Agent
{
    [Export(typeof(IAgentController))]
    public sealed partial class AgentController : IAgentController, IHostedObject
    {
        /// <summary>
        /// Raised after each successful registration reply has been processed.
        /// SendRegistrationEvent calls each handler separately, so one handler that throws does not
        /// keep the others from running.
        /// </summary>
        public event EventHandler<RegisteredEventArgs> Registered;

        /// <summary>
        /// Worker interval used before the agent holds a platform id. It is re-read from config on
        /// every access and defaults to one minute. A configured value is used only if it is
        /// strictly above 5000 ms: 30000 gives 30 seconds, while 5000 logs a warning and keeps one
        /// minute.
        /// </summary>
        public TimeSpan InitialRegisterTime
        {
            get
            {
                var result = TimeSpan.FromMinutes(1);

                var agentConfig = LocalConfiguration.GetConfiguration("agentconfig");
                int value;
                int minValue = 5000; // 5 secs
                // If the section or key is absent, the default stands and no warning is logged.
                if (agentConfig != null && agentConfig.TryGetValue<int>("tmsInitialRegistrationTimeMs", out value))
                {
                    if (value > minValue)
                    {
                        result = TimeSpan.FromMilliseconds(value);
                    }
                    else
                    {
                        Logger.Warning("Invalid configuration value for tmsInitialRegistrationTimeMs = {0} - must be > {1} ms.", value, minValue);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Worker interval once registered, defaulting to one day. It follows the same rule as
        /// InitialRegisterTime: the value must be above 5000 ms, or the default is kept with a
        /// warning.
        /// </summary>
        public TimeSpan ReRegisterTime
        {
            get
            {
                var result = TimeSpan.FromDays(1);

                var agentConfig = LocalConfiguration.GetConfiguration("agentconfig");
                int value;
                int minValue = 5000; // 5 secs
                if (agentConfig != null && agentConfig.TryGetValue<int>("tmsRegistrationTimeMs", out value))
                {
                    if (value > minValue)
                    {
                        result = TimeSpan.FromMilliseconds(value);
                    }
                    else
                    {
                        Logger.Warning("Invalid configuration value for tmsRegistrationTimeMs = {0} - must be > {1} ms.", value, minValue);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// True once a reply has stored a platform id. It goes back to false when RegisterInternal
        /// clears the id after the server rejects this agent's id.
        /// </summary>
        public bool IsRegistered
        {
            get { return AgentState.PlatformId != null; }
        }

        public IAgentState AgentState { get; private set; }
        public ILocalConfigurationManager LocalConfiguration { get; private set; }
        public IAgentRegistrationFactory AgentRegistrationFactory { get; private set; }
        public IClientItemManager ClientItemManager { get; private set; }

        /// <summary>
        /// Routes reads and writes straight to the shared AgentState, so the id persists wherever
        /// that state is kept.
        /// </summary>
        private Guid? PlatformId
        {
            get { return AgentState.PlatformId; }
            set { AgentState.PlatformId = value; }
        }

        /// <summary>
        /// Runs RegisterInternal on its WorkInterval and also on demand through RunWorkNow.
        /// </summary>
        private readonly WorkerThread _registerWorker = new WorkerThread();
        /// <summary>
        /// Not readonly because Stop replaces it with an empty list. GetInstalledAgents reads
        /// whichever list is current.
        /// </summary>
        private List<IAgent> _agents = new List<IAgent>();
        private readonly IInstallCodeProvider _icp;
        private readonly IApplicationLog _log;
        private readonly IInstalledAgents _installedAgents;
        private readonly IInventoryCollector<SystemConfig> _systemConfig;
        private IAgentCertificateStore _certStore;

        /// <summary>
        /// The first five dependencies fall back to ServiceLocation when null. The last four are
        /// stored exactly as passed.
        /// </summary>
        public AgentController(IAgentState agentState, ILocalConfigurationManager localConfiguration, IAgentRegistrationFactory agentRegistrationFactory, IClientItemManager clientItemManager, IAgentCertificateStore certStore, 
            IInstallCodeProvider icp, IApplicationLog log, IInstalledAgents installedAgents,
            IInventoryCollector<SystemConfig> systemConfig)
        {
            AgentState = agentState?? ServiceLocation.Resolve<IAgentState>();
            LocalConfiguration = localConfiguration ?? ServiceLocation.Resolve<ILocalConfigurationManager>();
            AgentRegistrationFactory = agentRegistrationFactory ?? ServiceLocation.Resolve<IAgentRegistrationFactory>();
            ClientItemManager = clientItemManager ?? ServiceLocation.Resolve<IClientItemManager>();
            _certStore = certStore ?? ServiceLocation.Resolve<IAgentCertificateStore>();
            _icp = icp;
            _log = log;
            _installedAgents = installedAgents;
            _systemConfig = systemConfig;
        }

        /// <summary>
        /// Only wakes the worker; the registration itself runs on the worker thread.
        /// RegisterInternal is attached to the worker only in Start.
        /// </summary>
        public void Register()
        {
            Logger.Verbose("Signaling the registration process to start.");
            _registerWorker.RunWorkNow();
        }

        public void Start()
        {
            Logger.Info("Starting agent controller.");
            // Publishes this instance as Current until Stop sets it back to null.
            Current = this;

            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;

            try
            {
                // A failure here is logged only, so registration still starts.
                StartAgents();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error starting child agents.");
            }

            // The starting interval depends on persisted state: an agent that already holds a
            // platform id starts on the daily cycle.
            _registerWorker.WorkInterval = IsRegistered
               ? ReRegisterTime
               : InitialRegisterTime;

            // Start the registration timer
            _registerWorker.Working += (s, e) => RegisterInternal();
            _registerWorker.Start();
            // Runs the first registration now instead of waiting one full interval.
            _registerWorker.RunWorkNow(); // Register immediately
        }

        /// <summary>
        /// Each type is started on its own. A type that fails is logged and left out of _agents, so
        /// it is neither reported at registration nor stopped later.
        /// </summary>
        private void StartAgents()
        {
            Logger.Verbose("Attempting to start child agents...");
            var installedAgentTypes = _installedAgents.InstalledAgentTypes;
            foreach (var installedAgentType in installedAgentTypes)
            {
                try
                {
                    var agent = StartAgent(installedAgentType);
                    _agents.Add(agent);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Error starting agent type \"{0}\"", installedAgentType.FullName);
                }
            }
        }

        private IAgent StartAgent(Type installedAgentType)
        {
            // Needs a public parameterless constructor. A type that does not implement IAgent
            // fails the cast, and StartAgents catches that.
            var agent = (IAgent)Activator.CreateInstance(installedAgentType);
            Logger.Verbose("Starting agent \"{0}\"", agent.Name);
            agent.Start();
            return agent;
        }

        /// <summary>
        /// One registration cycle. Every exception is caught so the worker keeps running. The
        /// interval switches to ReRegisterTime only when the reply carries at least one policy;
        /// otherwise it stays as it was, for example at one minute.
        /// </summary>
        private void RegisterInternal()
        {
            try
            {
                var platformRegistration = AttemptRegister();
                ProcessPlatformRegistration(platformRegistration);
                SendRegistrationEvent();

                if (platformRegistration.ApplicablePolicies.Count > 0)
                {
                    // (Broker/Server) Re-register each day to keep policy in sync
                    _registerWorker.WorkInterval = this.ReRegisterTime;
                }
            }
            catch (CommunicationException ex)
            {
                var msg = ex.Message;
                // For HTTP failures, the innermost message is appended because it usually names
                // the network cause. All communication failures are logged as warnings only.
                if (ex.InnerException is System.Net.Http.HttpRequestException)
                {
                    if (ex.InnerException.InnerException != null)
                    {
                        msg += " " + ex.InnerException.InnerException.Message + ".";
                    }
                }
                Logger.Warning($"Unable to register: {msg}");
            }
            catch (Exception ex)
            {
                // A rejected agent id is detected by text in the exception message.
                if (ex.Message.IndexOf("InvalidAgentIdException", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Logger.Error("Registration failed because Privilege Manager doesn't trust this agent.  Either re-install with an install code, or manually update the installCode value in /Library/Application Support/Zendedex/Agent/agentconfig.json.");
                    // This makes IsRegistered false but leaves the worker interval unchanged, so
                    // retries keep their current pace.
                    this.PlatformId = null;
                }
                else
                {
                    Logger.Exception(ex, "Failed to register.");
                }
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the base URL or agent certificate is missing.
        /// RegisterInternal's general handler logs that as "Failed to register."
        /// </summary>
        private PlatformRegistration AttemptRegister()
        {
            var baseUrl = this.AgentState.TmsBaseUrl;
            if (string.IsNullOrEmpty(baseUrl)) throw new InvalidOperationException("The tmsBaseUrl value is not set");
            var cert = this.AgentState.AgentCertificates.Certificate;
            if (cert == null) throw new InvalidOperationException("Unable to find an agent certificate");
            var id = this.AgentState.Id;

            // Collected on every attempt, so host, domain and computer names reflect current
            // values.
            var systemConfig = _systemConfig.Collect();

            var registration = new AgentRegistration
            {
                ResourceId = id,
                DnsName = systemConfig.HostName,
                DomainOrWorkgroup = systemConfig.DomainName,
                OSInformation = new OSInformation { OSType = OSType.Windows },
                InstalledAgents = new System.Collections.ObjectModel.ObservableCollection<AgentRegistration.InstalledAgent>(GetInstalledAgents()),
                Name = systemConfig.ComputerName,
                Sid = systemConfig.Sid
            };

            // GetInstallCode returns null on any error, so registration still goes ahead, just
            // without a code.
            var installCode = GetInstallCode();
            if (!string.IsNullOrWhiteSpace(installCode))
                registration.InstallCode = installCode;

            // The last placeholder becomes "no" or "an", matching whether a code was attached.
            Logger.Info("Attempting to register with server \"{0}\", using certificate \"{1}\", agent ID {2} and {3} install code.",
                baseUrl, GetCertificateName(cert), id, string.IsNullOrEmpty(registration.InstallCode) ? "no" : "an");

            // A new service client is created for each attempt.
            var serviceClient = AgentRegistrationFactory.Create();
            return serviceClient.Register(registration);
        }

        /// <summary>
        /// Uses the FriendlyName when it is set, otherwise the Subject. Any exception yields
        /// "unknown", so logging the certificate never stops registration.
        /// </summary>
        private string GetCertificateName(X509Certificate2 certificate)
        {
            var result = "unknown";
            try
            {
                result = !string.IsNullOrWhiteSpace(certificate.FriendlyName)
                    ? certificate.FriendlyName
                    : certificate.Subject;
            }
            catch (Exception ex)
            {
                _log.Exception(ex, "Error getting certificate name.");
            }
            return result;
        }

        /// <summary>
        /// Returns null when the provider throws. A badly formatted code gets its own message
        /// showing the rejected value.
        /// </summary>
        private string GetInstallCode()
        {
            string result = null;
            try
            {
                result = _icp.InstallCode;
            }
            catch (InvalidInstallCodeFormatException ex)
            {
                Logger.Error($"The configured installCode \"{ex.InstallCode}\" in agentconfig.json is invalid.  Install codes should be 12 alphanumeric characters, optionally separated into 3 groups by dashes (-).");
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error getting the installCode value from agentconfig.json.");
            }
            return result;
        }

        /// <summary>
        /// This is a lazy iterator; the ObservableCollection in AttemptRegister enumerates it, so
        /// it reflects _agents at that moment.
        /// </summary>
        private IEnumerable<AgentRegistration.InstalledAgent> GetInstalledAgents()
        {
            // Start from a list of all the agents running within phh.agent, then use the
            // class attribute to get the version.  This makes phh.agent the source of thruth
            // with regards to which modules are loaded, and versions.
            foreach (var agent in _agents)
            {
                var result = new AgentRegistration.InstalledAgent();
                result.AgentName = agent.Name;
                result.AgentQualifiedName = agent.GetType().GetTypeInfo().AssemblyQualifiedName;

                var fileVersionAttribute = agent.GetType().GetTypeInfo().Assembly.GetCustomAttributes<AssemblyFileVersionAttribute>().FirstOrDefault();
                if (fileVersionAttribute == null)
                {
                    // The placeholder version keeps the agent listed even when its assembly has no
                    // file version attribute.
                    result.Version = "0.0.0.0";
                    Logger.Error("Agent \"{0}\" doesn't have an AssemblyFileVersionAttribute", agent.GetType().AssemblyQualifiedName);
                }
                else result.Version = fileVersionAttribute.Version;

                yield return result;
            }
        }

        /// <summary>
        /// Reached only after Register has returned a reply. Each step after storing the id catches
        /// its own failures, so a bad certificate or secret does not undo the stored id or suppress
        /// the Registered event.
        /// </summary>
        private void ProcessPlatformRegistration(PlatformRegistration platformRegistration)
        {
            Logger.Info("Received registration from platform: \"{0}\", was registered: {1}, policies: {2}", platformRegistration.InstanceId, platformRegistration.WasRegistered, platformRegistration.ApplicablePolicies.Count);

            PlatformId = platformRegistration.InstanceId;

            // Cleared after any successful reply, whether or not the agent was newly registered.
            ClearInstallCode();                

            if (platformRegistration.ServerCertificates != null)
            {
                // Each entry is handled on its own. A bad base64 string or certificate data is
                // logged with the raw string. A store failure is logged separately with the
                // certificate's name.
                foreach (var serverCertBase64 in platformRegistration.ServerCertificates)
                {
                    try
                    {
                        var platformCert = new X509Certificate2(Convert.FromBase64String(serverCertBase64));
                        try
                        {
                            _certStore.RecordServerCertificate(platformCert);                            
                        }
                        catch (Exception ex)
                        {
                            Logger.Exception(ex, "Error recording server certificate \"{0}\".", platformCert.FriendlyName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, "Error reading server certificate from base64: \"{0}\".", serverCertBase64);
                    }
                }
            }

            if (platformRegistration.ApplicablePolicies != null && platformRegistration.ApplicablePolicies.Count > 0)
            {
                var results = ClientItemManager.ProcessApplicablePolicies(platformRegistration.ApplicablePolicies);
                // Tallies results by type. Result types other than these four are counted in none
                // of the totals.
                var success = results.Values.Count(nr => nr.ResultType == ClientItemUpdateResultType.Success);
                var updated = results.Values.Count(nr => nr.ResultType == ClientItemUpdateResultType.Updated);
                var added = results.Values.Count(nr => nr.ResultType == ClientItemUpdateResultType.Added);
                var removed = results.Values.Count(nr => nr.ResultType == ClientItemUpdateResultType.Removed);
                Logger.Info("On registration, {0} applicable policies are up to date, {1} added, {2} updated, {3} removed.", success, added, updated, removed);
            }

            if (!string.IsNullOrEmpty(platformRegistration.SharedSecretBase64))
            {
                try
                {
                    // if the shared secret has come down, persist it by username key
                    // '' - empty username means its for the agent itself
                    var encryptedSharedSecret = Elderen.Security.Cryptography.RSA.Encrypt(AgentState.AgentCertificates.Certificate, platformRegistration.SharedSecretBase64.ToSecureString());
                    ClientItemManager.SetEncryptedClientPassword(AgentState.Id, "", encryptedSharedSecret);
                }
                catch (Exception ex)
                {
                    // A failure is logged only, and processing continues to the Registered event.
                    Logger.Exception(ex, "Failed to store shared secret.");
                }
            }
        }

        private void ClearInstallCode()
        {
            try
            {
                // Failure is logged only; the registration has already succeeded at this point.
                _icp.ClearInstallCode();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error clearing installCode in agentconfig.json after successful registration.");
            }
        }

        private void UpdateUnknownClientItems()
        {
            // Load any ClientItems that we don't already know about.  These are likely new
            // password policies.  This is to avoid ordering issues - we may have received a 
            // password policy for a user that we haven't yet added.
            try
            {
                // If this call throws, the agent policy update below is skipped, and both share
                // one error log.
                ClientItemManager.UpdateUnknownClientItems();
                // Also update the "whole agent policy", which says whether or not the agent should be running
                ClientItemManager.UpdateClientItems(Elderen.Data.Contracts.Agent.Constants.ClientItemTypes.AgentPolicyId, null);

            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error updating unknown client items after register.");
            }
        }

        /// <summary>
        /// Stop order: clear Current, ask the worker to stop, unhook network events, swap out the
        /// agent list and stop every agent in parallel. Parallel.ForEach blocks until all agents
        /// return, and only then does it wait on the worker with 5000 as the timeout and dispose
        /// it.
        /// </summary>
        public void Stop()
        {
            Current = null;
            _registerWorker?.RequestStop();

            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;

            var agents = _agents;
            // After the swap, any registration still running reports no installed agents.
            _agents = new List<IAgent>();

            // Stop agents and wait for them to exit
            Parallel.ForEach(agents, (shutdownAgent) =>
            {
                try
                {
                    // An agent that throws while stopping is logged, and the other agents still
                    // stop.
                    StopAgent(shutdownAgent);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Error stopping agent \"{0}\"", shutdownAgent.Name);
                }
            });

            _registerWorker?.Stop(5000);
            _registerWorker?.Dispose();
        }

        private void StopAgent(IAgent agent)
        {
            Logger.Verbose("Stopping agent \"{0}\"", agent.Name);
            agent.Stop();
        }

        /// <summary>
        /// Each event starts a task that sleeps 60 seconds on its own thread and then calls
        /// Register. Several events within that minute each produce a separate signal.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            Logger.Info("Network address changed event, waiting before signaling registration thread.");
            Task.Factory.StartNew(() => 
            {
                Thread.Sleep(TimeSpan.FromSeconds(60));
                Logger.Info("Network address changed event, signaling registration thread.");
                Register(); 
            });
        }

        /// <summary>
        /// Copies the delegate so an unsubscribe during the call cannot cause a null reference. A
        /// handler that throws is logged under its target's type, or under the declaring type when
        /// the handler is static.
        /// </summary>
        private void SendRegistrationEvent()
        {
            var handler = Registered;
            if (handler != null)
            {
                var args = new RegisteredEventArgs();
                var invocationList = handler.GetInvocationList();
                foreach (EventHandler<RegisteredEventArgs> invokeHandler in invocationList)
                {
                    try
                    {
                        invokeHandler.Invoke(this, args);
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, "Error during Registration event invocation: \"{0}\".", (invokeHandler.Target?.GetType() ?? invokeHandler.Method.DeclaringType).FullName);
                    }
                }
            }
        }
    }
}
