/*
 * Runs a background agent that periodically pulls the applicable policies from ClientItemManager
 * and splits them into agent configuration policies and scheduled client command policies. A
 * WorkerThread drives OnRefreshPolicies, which writes the configuration values, registers interest
 * in the commands those policies schedule, and then updates their schedules. The
 * ClientItemsUpdated event links the item manager to this class: removed agent policies have their
 * schedules removed right away, while added or updated items only wake the worker for an immediate
 * refresh. The refresh interval starts short and becomes long after the first pass that finds any
 * applicable items.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Elderen;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Diagnostics;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.TaskScheduler;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.Threading;
using Zendedex.Data.Contracts.Agent.Configuration.Mac;
using System.ServiceModel;
using System.Net.Http;

namespace Zendedex.Agent
{
    /// <summary>
    /// Each processing stage logs its own exceptions and swallows them, so one failing policy,
    /// section or stage never stops the rest of a refresh pass.
    /// </summary>
    public sealed class CoreAgent : AgentBase
    {
        // Refresh far sooner on first start
        private volatile bool _initialRefreshDone = false;
        /// <summary>
        /// Gives one minute until a pass has seen at least one applicable item, and seven days
        /// after that. The worker copies this value only in the constructor and once more in
        /// OnRefreshPolicies, so a later read does not change the worker by itself.
        /// </summary>
        public TimeSpan RefreshPoliciesInterval
        {
            get {
                if (_initialRefreshDone)
                    return TimeSpan.FromDays(7);
                return TimeSpan.FromMinutes(1);
            }
        }

        /// <summary>
        /// Only wires the worker's Working event to OnRefreshPolicies here; the worker does not run
        /// until OnStart starts it.
        /// </summary>
        public CoreAgent() : base()
        {
            _refreshPoliciesWorker = new WorkerThread
            {
                WorkInterval = RefreshPoliciesInterval,
            };
            _refreshPoliciesWorker.Working += (s, e) => OnRefreshPolicies();
        }

        public override string Name => "CoreAgent";

        private WorkerThread _refreshPoliciesWorker;

        /// <summary>Handles the <see cref="WorkerThread.Working"/> event of the <see cref="_refreshPoliciesWorker"/>.</summary>
        private void OnRefreshPolicies()
        {
            // The outer catch keeps any exception the inner blocks miss from escaping to the
            // worker thread.
            try
            {
                // An agent without a PlatformId is treated as unregistered, and the pass is
                // skipped without changing the interval, so it is tried again each minute.
                if (AgentState.PlatformId != null)
                {
                    Thread.Sleep(2000);
                    Logger.Info("Refreshing policies");
                    IReadOnlyDictionary<Guid, ClientItem> items = ClientItemManager.ApplicablePolicies;

                    var configPolicies = new List<MacAgentConfigurationContract>();
                    var corePolicies = new List<RemoteScheduledClientCommandContract>();
                    // A contract that matches neither type is ignored; each type check is
                    // separate, so the two lists are filled independently.
                    foreach (ClientItem clientItem in items.Values)
                    {
                        try
                        {
                            RemoteScheduledClientCommandContract policy = clientItem.InnerContract as RemoteScheduledClientCommandContract;
                            if (policy != null)
                                corePolicies.Add(policy);
                            MacAgentConfigurationContract macConfigPolicy = clientItem.InnerContract as MacAgentConfigurationContract;
                            if (macConfigPolicy != null)
                                configPolicies.Add(macConfigPolicy);
                        }
                        catch (Exception ex)
                        {
                            Logger.Exception(ex, "Error processing policy \"{0}\".", clientItem.ItemId);
                        }
                    }

                    // The stages run in a fixed order (configuration, interest registration,
                    // schedules), and each one has its own try so the later stages still run when
                    // an earlier one fails.
                    try
                    {
                        ProcessConfigurationPolicies(configPolicies);
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, "Error processing configuration policies.");
                    }
                    try
                    {
                        RegisterInterestInClientCommands(corePolicies);
                    }
                    catch (CommunicationException ex)
                    {
                        string message = ex.Message;
                        // For a transport failure the innermost message is appended, for example
                        // "A" plus inner "B" logs "Unable to register: A B.", and it is logged as
                        // a warning rather than as an exception.
                        if (ex.InnerException is HttpRequestException)
                        {
                            if (ex.InnerException.InnerException != null)
                            {
                                message += " " + ex.InnerException.InnerException.Message + ".";
                            }
                        }
                        Logger.Warning("Unable to register: " + message);
                    }
                    catch (Exception ex)
                    {
                        // The untrusted-agent case is detected only from the text of the exception
                        // message, compared without regard to case.
                        if (ex.Message.IndexOf("InvalidAgentIdException", StringComparison.OrdinalIgnoreCase) != -1)
                            Logger.Error("Registration failed because Privilege Manager doesn't trust this agent.  Either re-install with an install code, or manually update the installCode value in /Library/Application Support/Zendedex/Agent/agentconfig.json.");
                        else
                            Logger.Exception(ex, "Error registering interest in client commands.");
                    }
                    try
                    {
                        ProcessUpdatedSchedules(corePolicies);
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, "Error updating schedules for applicable policies.");
                    }

                    // The switch to the long interval needs a pass that actually saw items; an
                    // empty result keeps the one-minute retry. It happens even if the stages above
                    // failed, because their exceptions were caught.
                    if (!_initialRefreshDone && 0 < items.Count)
                    {
                        _initialRefreshDone = true;
                        _refreshPoliciesWorker.WorkInterval = RefreshPoliciesInterval;
                    }
                }
                else
                    Logger.Trace("Skipping CoreAgent policy refresh because we're not registered.");
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error refreshing applicable policies.");
            }
        }

        private void ProcessConfigurationPolicies(IEnumerable<MacAgentConfigurationContract> configPolicies)
        {
            // Only the first configuration policy is applied; when more than one exists,
            // configPolicy is non-null and is named in the warning.
            int configPolicyCount = configPolicies.Count();
            MacAgentConfigurationContract configPolicy = configPolicies.FirstOrDefault();
            ILocalConfigurationManager configManager = ServiceLocation.Resolve<ILocalConfigurationManager>();
            if (configPolicyCount > 1)
                Logger.Warning("There are multiple configuration policies, using \"{0}\" ({1}).", configPolicy.Name, configPolicy.ItemId);
            if (configPolicy != null)
            {
                Logger.Info("Saving agent algorithm configuration...");
                // HashConfiguration is optional; when present, its algorithm IDs are copied into
                // immutable collections on the shared agent state.
                if (configPolicy.HashConfiguration != null)
                {
                    IAgentState agentState = ServiceLocation.Resolve<IAgentState>();
                    agentState.AllowedClientItemSignatureAlgorithmIds = configPolicy.HashConfiguration.AllowedClientItemSignatureAlgorithmIds.ToImmutableHashSet();
                    agentState.EventSignatureAlgorithmId = configPolicy.HashConfiguration.EventSignatureAlgorithmId;
                    agentState.InventoryHashAlgorithmIds = configPolicy.HashConfiguration.InventoryHashAlgorithmIds.ToImmutableList();
                    Logger.Info("Agent algorithm configuration saved.");
                }
                // Each section is guarded on its own, so one bad section does not block the
                // sections after it.
                foreach (MacAgentConfigurationSection section in configPolicy.Sections)
                {
                    try
                    {
                        ProcessConfigurationPolicySection(section, configManager);
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, "Error processing configuration section \"{0}\".", section.Name);
                    }
                }
            }
            else
                Logger.Warning("There are no agent configuration policies.");
        }

        private void ProcessConfigurationPolicySection(MacAgentConfigurationSection section, ILocalConfigurationManager configManager)
        {
            // The section name in lower case is the configuration key, so sections whose names
            // differ only in case map to the same configuration.
            var config = configManager.GetConfiguration(section.Name.ToLowerInvariant(), true);
            // The runtime type of each incoming value decides the type used both to read and to
            // write, e.g. a stored 5 and an incoming 5 cause no write, while an incoming 6 is
            // logged and written.
            foreach (Elderen.Parameters.ParameterValue value in section.Values)
            {
                if (value.Value != null)
                {
                    try
                    {
                        object currentValue;
                        // A value is written when it is missing, or when the stored value (null
                        // included) differs.
                        if (!config.TryGetValue(value.Name, value.Value.GetType(), out currentValue) || !value.Value.Equals(currentValue))
                        {
                            Logger.Info("Setting configuration value \"{0}\" from section \"{1}\" to value \"{2}\" (type \"{3}\").", value.Name, section.Name, value.Value, value.Value.GetType().Name);
                            config.SetValue(value.Name, value.Value.GetType(), value.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, "Error setting value named \"{0}\" from section \"{1}\" to \"{2}\".", value.Name, section.Name, value.Value);
                    }
                }
                else
                    Logger.Warning("Received null for value named \"{0}\" from section \"{1}\" to \"{2}\".", value.Name, section.Name, value.Value);
            }
        }

        private void RegisterInterestInClientCommands(IEnumerable<RemoteScheduledClientCommandContract> policies)
        {
            // The set removes duplicates, so two policies that schedule the same command add one
            // ID.
            var itemsOfInterest = new HashSet<Guid>();
            foreach (RemoteScheduledClientCommandContract policy in policies)
            {
                try
                {
                    ProcessPolicy(policy, itemsOfInterest);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Error processing core policy \"{0}\" \"{1}\".", policy.Name, policy.ItemId);
                }
            }
            // When no command IDs were collected, nothing is registered and no unknown-item update
            // is requested.
            if (itemsOfInterest.Count > 0)
            {
                ClientItemManager.RegisterInterest(itemsOfInterest);
                ClientItemManager.UpdateUnknownClientItems();
            }
        }

        private void ProcessPolicy(RemoteScheduledClientCommandContract policy, HashSet<Guid> itemsOfInterest)
        {
            // The client command being scheduled is of interest, no matter what type it is
            itemsOfInterest.Add(policy.ClientCommandId);
        }

        /// <summary>
        /// The base start runs first; the handler is attached before the worker starts, and
        /// RunWorkNow asks for a pass right away instead of after the first interval.
        /// </summary>
        protected override void OnStart()
        {
            base.OnStart();
            Logger.Info("Core Agent starting...");
            ClientItemManager.ClientItemsUpdated.Event += ClientItemManager_ClientItemsUpdated;
            _refreshPoliciesWorker.Start();
            _refreshPoliciesWorker.RunWorkNow();
        }

        /// <summary>
        /// Shutdown is the reverse of OnStart: the handler is detached first so late item updates
        /// cannot call RunWorkNow on a worker that is stopping, and the base stop runs last.
        /// </summary>
        protected override void OnStop()
        {
            Logger.Info("Core Agent stopping...");
            ClientItemManager.ClientItemsUpdated.Event -= ClientItemManager_ClientItemsUpdated;
            _refreshPoliciesWorker.Stop(5000);
            base.OnStop();
        }

        /// <summary>
        /// The two halves are guarded separately, so a failure while removing schedules still lets
        /// added or updated items trigger a refresh.
        /// </summary>
        private void ClientItemManager_ClientItemsUpdated(object sender, ClientItemsUpdatedEventArgs e)
        {
            // - REMOVED
            // Remove the schedules of agent policies that were removed
            try
            {
                // The query is deferred, so it is evaluated once by Any and again by Select; only
                // items of the agent policy type are included.
                IEnumerable<ClientItemUpdateResult> removed = e.Updates.Values.Where(ur => ur.ResultType == ClientItemUpdateResultType.Removed && ur.ClientItem.TypeId == Elderen.Data.Contracts.Agent.Constants.ClientItemTypes.AgentPolicyId);
                if (removed.Any())
                    ProcessRemovedSchedules(removed.Select(ur => ur.ClientItem));
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error processing removed applicable policies.");
            }

            // - UPDATED / ADDED
            // Refresh policies if some were actually updated or added.  This will take effect shortly.
            try
            {
                // Here any item type counts. The refresh itself runs on the worker, and it
                // re-reads all applicable policies rather than only the changed ones.
                IEnumerable<ClientItemUpdateResult> updatedOrAdded = e.Updates.Values.Where(ur => ur.ResultType == ClientItemUpdateResultType.Updated || ur.ResultType == ClientItemUpdateResultType.Added);
                if (updatedOrAdded.Any())
                    _refreshPoliciesWorker.RunWorkNow();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error processing updated or added applicable policies.");
            }
        }

        private void ProcessRemovedSchedules(IEnumerable<ClientItem> removed)
        {
            // If the schedule manager cannot be resolved within the retry window, the exception
            // goes to the caller's catch, and no removal happens.
            var scheduleManager = ResolveScheduleManager();
            foreach (ClientItem clientItem in removed)
            {
                try
                {
                    // A removed agent policy whose contract is not a scheduled command has no
                    // schedule here and is skipped.
                    RemoteScheduledClientCommandContract policy = clientItem.InnerContract as RemoteScheduledClientCommandContract;
                    if (policy != null)
                    {
                        Logger.Info("Removing scheduled item \"{0}\" ({1}).", policy.Name, policy.ItemId);
                        scheduleManager.RemoveSchedules(policy);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Error processing removed applicable policy {0}.", clientItem.ItemId);
                }
            }
        }

        /// <summary>
        /// Retries resolution every 100 ms and rethrows the last error once more than 15 seconds
        /// have passed, which allows roughly 150 attempts. This lets the refresh wait for a
        /// schedule manager that is not yet available.
        /// </summary>
        private IScheduleManager ResolveScheduleManager()
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    return ServiceLocation.Resolve<IScheduleManager>();
                }
                catch (Exception)
                {
                    if (sw.ElapsedMilliseconds > 15000)
                        throw;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Called with every applicable command policy on each pass, not only the changed ones, so
        /// each existing schedule is updated again.
        /// </summary>
        private void ProcessUpdatedSchedules(IEnumerable<RemoteScheduledClientCommandContract> policies)
        {
            var scheduleManager = ResolveScheduleManager();
            foreach (RemoteScheduledClientCommandContract policy in policies)
            {
                try
                {
                    // A failure for one policy is logged with its ID, and the loop goes on with
                    // the remaining policies.
                    Logger.Info("Updating schedule for scheduled item \"{0}\" ({1}).", policy.Name, policy.ItemId);
                    scheduleManager.UpdateSchedules(policy);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Error processing applicable policy {0}.", policy.ItemId);
                }
            }
        }
    }
}
