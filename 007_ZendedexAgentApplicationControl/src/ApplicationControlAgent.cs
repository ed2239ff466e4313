/*
 * Runs two timed background workers: one rebuilds the application control setup from the policies
 * the client item manager holds, and the other forwards collected events from a local database to
 * the server. A policy refresh splits the applicable policies into config and control policies.
 * The config policy with the lowest priority number may change the event send interval. The ids
 * referenced by control policies are registered as items of interest, and filter references are
 * followed until no new ids appear. The enabled policy ids are then written to a plist. Client
 * item additions, updates or removals trigger an immediate refresh; both workers are started in
 * OnStart and stopped and disposed in OnStop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Elderen;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ApplicationControl.Filters;
using Elderen.Data.Contracts.Agent.ApplicationControl.Policies;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.Constants;
using Elderen.Data.Contracts.Agent.Events;
using Elderen.Data.Contracts.Agent.FileInventory.Filters;
using Elderen.Diagnostics;
using System.Diagnostics;
using Constants = Elderen.Data.Contracts.Agent.Constants;
using Elderen.Extensions;
using Elderen.Serialization;
using Microsoft.EntityFrameworkCore;
using Zendedex.Agent.ApplicationControl.Database;
using Zendedex.Agent.ApplicationControl.Events;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Database;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.Threading;


namespace Zendedex.Agent.ApplicationControl
{
    /// <summary>
    ///     An agent that manages the client's Application Control Solution (ACS) configuration
    /// </summary>
    public sealed class ApplicationControlAgent : AgentBase
    {
        /// <summary>
        /// Runs ProcessEvents every SendEventsInterval; its WorkInterval is changed at runtime when
        /// a config policy sets IntervalEvents.
        /// </summary>
        private WorkerThread _sendEventsWorker;
        /// <summary>
        /// Runs ProcessApplicablePolicies weekly, every minute while no policies are applicable,
        /// and early when client items change.
        /// </summary>
        private WorkerThread _refreshPoliciesWorker;
        /// <summary>
        /// Holds the persisted send interval under the "acsagentconfig" configuration.
        /// </summary>
        private ILocalConfigurationManager _configurationManager;

        /// <inheritdoc />
        public ApplicationControlAgent()
        {
            // Must be assigned before the events worker is built, because the SendEventsInterval
            // getter reads it; a null manager would throw inside the getter, which would then log
            // and fall back to five minutes.
            _configurationManager = ServiceLocation.Resolve<ILocalConfigurationManager>();
            _sendEventsWorker = new WorkerThread {
                WorkInterval = SendEventsInterval
            };
            // Only wires the handler; nothing runs until OnStart calls Start. ProcessEvents' bool
            // result is discarded here.
            _sendEventsWorker.Working += (s, e) => ProcessEvents();

            _refreshPoliciesWorker = new WorkerThread {
                WorkInterval = RefreshPoliciesInterval
            };
            _refreshPoliciesWorker.Working += (s, e) => ProcessApplicablePolicies();
        }

        /// <summary>
        /// ProcessApplicablePolicies restores the worker to this period after a one-minute retry.
        /// </summary>
        private TimeSpan RefreshPoliciesInterval => TimeSpan.FromDays(7);

        /// <summary>
        /// Getter uses the stored value only when it exceeds 10000 ms: a stored 3000 yields the
        /// five-minute default, while 60000 yields one minute. Any error while reading logs and
        /// also yields the default.
        /// </summary>
        private TimeSpan SendEventsInterval {
            get {
                var defaultInterval = TimeSpan.FromMinutes(5);
                try {
                    // look up any configured interval
                    var acsConfig = _configurationManager.GetConfiguration("acsagentconfig");
                    // The test is strictly greater than, so exactly 10000 ms is rejected.
                    if (acsConfig != null && acsConfig.TryGetValue<int>("sendEventsIntervalMs", out int iv) && iv > 10000) {
                        return TimeSpan.FromMilliseconds(iv);
                    }
                    return defaultInterval;
                } catch (Exception e) {
                    Logger.Exception(e, "Error looking up SendEventsInterval from configuration.");
                }
                return defaultInterval;
            }
            // Setter both persists the value and applies it to the running worker. Values of 10000
            // ms or less are logged and neither stored nor applied.
            set {
                if (value.TotalMilliseconds > 10000) {
                    Logger.Info($"Setting application control send events interval to {value.TotalMinutes} minutes.");
                    var acsConfig = _configurationManager.GetConfiguration("acsagentconfig", true);
                    // For example, an IntervalEvents of 15 minutes is stored as 900000.
                    acsConfig.SetValue<int>("sendEventsIntervalMs", (int)value.TotalMilliseconds);
                    _sendEventsWorker.WorkInterval = value;
                } else {
                    Logger.Warning($"Tried to set invalid value for SendEventsInterval: {value}ms");
                }
            }
        }

        /// <inheritdoc />
        public override string Name => "ApplicationControlAgent";

        /// <inheritdoc />
        protected override void OnStart()
        {
            base.OnStart();

            Logger.Info("Application Control Agent starting...");

            _refreshPoliciesWorker.Start();
            _sendEventsWorker.Start();

            // Subscribing after both workers have started means a change notification never calls
            // RunWorkNow on an unstarted worker.
            ClientItemManager.ClientItemsUpdated.Event += ClientItemManager_ClientItemsChanged;
        }

        /// <inheritdoc />
        protected override void OnStop()
        {
            Logger.Info("Application Control Agent stopping...");
            // Unsubscribing before disposal keeps a late notification from reaching a disposed
            // refresh worker.
            ClientItemManager.ClientItemsUpdated.Event -= ClientItemManager_ClientItemsChanged;
            _refreshPoliciesWorker.Stop(5000);
            _refreshPoliciesWorker.Dispose();
            _sendEventsWorker.Stop(5000);
            _sendEventsWorker.Dispose();
            base.OnStop();
        }

        /// <summary>
        /// Counts Added, Updated and Removed results from the update values; other result types are
        /// ignored. Any number of changes leads to a single RunWorkNow call.
        /// </summary>
        private void ClientItemManager_ClientItemsChanged(object sender, ClientItemsUpdatedEventArgs e)
        {
            // filter the updates down to changes to the ClientItemManager cache, the other results indicate the
            // ClientItemManager cache did not change 
            var clientItemsChanged = e.Updates.Values.Where(u =>
                u.ResultType == ClientItemUpdateResultType.Added ||
                u.ResultType == ClientItemUpdateResultType.Updated ||
                u.ResultType == ClientItemUpdateResultType.Removed
            );

            if (clientItemsChanged.Any()) {
                // clientItemsChanged is a deferred query, so Any and Count each enumerate the
                // updates again.
                Logger.Info("Received notification that {0} items have been added, updated, or removed.", clientItemsChanged.Count());

                // trigger a refresh of ACS policies
                _refreshPoliciesWorker.RunWorkNow();
            }
        }

        private void ProcessApplicablePolicies()
        {
            //give the ClientItemManager time to process its queue in front of this, no real benefit to being first to react to changes
            System.Threading.Thread.Sleep(2000); 
            try {
                // get our current ACS policies
                var applicablePolicies = ClientItemManager.ApplicablePolicies;
                // With no policies, neither config processing nor the plist update runs, so the
                // existing plist is left as it was.
                if (applicablePolicies.Count == 0) {
                    Logger.Warning("No policies, will re-check in one minute");
                    _refreshPoliciesWorker.WorkInterval = TimeSpan.FromMinutes(1);
                    return;
                }
                // Put back after any earlier one-minute retry.
                _refreshPoliciesWorker.WorkInterval = RefreshPoliciesInterval;
                
                // we keep processing the policies
                // even if we have not changed them
                // for example warden needs to attach to
                // notification packages
                Logger.Info("Application Control agent processing updated policies.");
                var configPolicies = new List<ApplicationControlConfigPolicyContract>();
                var applicationControlPolicies = new List<ApplicationControlPolicyContract>();

                // The two casts are independent, and a contract of neither type is skipped. An
                // error on one policy is logged, that policy is dropped, and the loop continues.
                foreach (var policy in applicablePolicies.Values) {
                    try {
                        var ccp = policy.InnerContract as ApplicationControlConfigPolicyContract;
                        if (ccp != null) {
                            configPolicies.Add(ccp);
                        }
                        var acp = policy.InnerContract as ApplicationControlPolicyContract;
                        if (acp != null) {
                            applicationControlPolicies.Add(acp);
                        }
                    } catch (DataContractSerializationException cse) {
                        Logger.Exception(cse, TraceEventType.Error, "Error deserializing contract for client item {0}.", policy.ItemId);
                    } catch (Exception e) {
                        Logger.Exception(e, "Error processing policy \"{0}\".", policy.ItemId);
                    }
                }

                // process the config policies
                ProcessConfigPolicies(configPolicies);
                // Runs after the config policies, so any interval change is already applied before
                // items are fetched.
                ProcessApplicationControlPolicies(applicationControlPolicies);

                // Union drops duplicates and keeps first-seen order: control ids {A,B} and config
                // ids {B,C} give [A,B,C].
                var enabledPolicies = applicationControlPolicies.Select(np => np.ItemId).Union(configPolicies.Select(cp => cp.ItemId)).ToArray();
                // Every collected control policy is listed, including one whose ids failed to
                // register in ProcessApplicationControlPolicies.
                UpdateNativeAgentConfiguration(enabledPolicies);
            } catch (Exception e) {
                Logger.Exception(e, "Error refreshing applicable ACS policies.");
            }
        }

        /// <summary>
        /// Returns true only when an inventory event was sent. It returns false when the database
        /// is missing, when there are no actions or justifications, or after any exception.
        /// </summary>
        private bool ProcessEvents()
        {
            // attempt to open the events database
            try {
                // This method never creates the database; if it is absent, nothing is sent until a
                // later run finds it.
                var eventsPath = Path.Combine(AgentEnvironment.ConfigurationPath.FullName, "Events", "ACEvents11.db");
                if (!File.Exists(eventsPath)) {
                    Logger.Warning($"Events database was not found at {eventsPath}, skipping sending events to server.");
                    return false;
                }

                // For tracking any events added to the log during this trip, so they aren't
                // deleted by the ***ToReport() methods
                using (var eventsDb = new AcsEventDatabase(eventsPath)) {
                    // Also reused as the sent event's EventId, tying the server event to exactly
                    // the rows tagged in this run.
                    var runId = Guid.NewGuid();

                    bool hasEvents = false;
                    var inventoryEvent = new InventoryEvent();
                    ResourceDataClass fileApp = null;
                    ResourceDataClass justifyApp = null;

                    // Ensure the database is deleted and the subscribes have to resend
                    // their events on ANY type of exception
                    try {
                        //retrieve events files
                        if (!EventProcessor.ProcessFiles(eventsDb.GetFilesToReport())) {
                            // A file-processing failure is only logged and does not set hasEvents.
                            Logger.Error("Failed to process files in AC Events database.");
                        }
                        //retrieve generic events
                        if (EventProcessor.ProcessActions(eventsDb.GetEventsToReport(runId), ref inventoryEvent, ref fileApp)) {
                            hasEvents = true;
                        }
                        //retrieve justification events
                        if (EventProcessor.ProcessJustifications(eventsDb.GetJustificationsToReport(runId), ref inventoryEvent, ref justifyApp)) {
                            hasEvents = true;
                        }
                        if (hasEvents) {
                            //send concatenated inventory event
                            XmlEvent evt = new XmlEvent {
                                AgentId = AgentState.Id,
                                EventXml = inventoryEvent.Element.ToString(SaveOptions.DisableFormatting),
                                TargetId = Constants.DataLoading.AcsDefaultId,
                                EventId = runId
                            };
                            EventTransport.SendEvent(evt);
                        }

                        // Reached whether or not anything was sent; only rows tagged with this
                        // runId are deleted.
                        eventsDb.DeleteEventsToReport(runId);
                    } catch (Exception) {
                        // Any failure, including a failed send, calls ClearEventsToReport for this
                        // run instead of deleting. The exception is rethrown to the outer catch,
                        // which logs it and returns false.
                        eventsDb.ClearEventsToReport(runId);
                        throw;
                    }
                    return hasEvents;
                }
            } catch (Exception e) {
                Logger.Exception(e, "Failed to process Application Control events");
                return false;
            }
        }

        private void UpdateNativeAgentConfiguration(Guid[] policyIds)
        {
            // Edits are made on a temporary copy, and the plist is replaced only after Save
            // succeeds. On an exception the original plist stays and the temporary file remains.
            var plistPath = Path.Combine(AgentEnvironment.ConfigurationPath.FullName, "acs-config.plist");
            var tmpPath = Path.Combine(AgentEnvironment.ConfigurationPath.FullName, "acs-config.plist.tmp");

            if (File.Exists(plistPath)) {
                // Seeds the temporary file with the current plist when one exists.
                File.Copy(plistPath, tmpPath, true);
            }

            try {
                Logger.Info("Updating agent native configuration \"{0}\".", plistPath);
                var config = new NativeAgentConfiguration(new FileInfo(tmpPath)) {
                    BaseUrl = AgentState.TmsBaseUrl
                };
                // The client item database is opened only to read its file path and is disposed at
                // once.
                using (var clientItemDb = ServiceLocation.Resolve<IClientItemDatabaseFactory>().Create()) {
                    config.ClientItemsDb = clientItemDb.DatabaseFile.FullName;
                }
                config.EnabledPolicies = policyIds;
                config.LastUpdated = DateTimeOffset.Now;
                config.MachineId = AgentState.Id;
                config.ServerId = AgentState.PlatformId.Value;
                config.Save();

                if (File.Exists(plistPath)) {
                    File.Delete(plistPath);
                }
                File.Copy(tmpPath, plistPath, true);
                File.Delete(tmpPath);

            } catch (Exception e) {
                Logger.Exception(e, "Error updating native agent configuration plist \"{0}\".", plistPath);
            }
        }

        /// <summary>
        /// A failing policy is logged and the rest continue. Ids from all policies are then
        /// registered together in one call.
        /// </summary>
        private void ProcessApplicationControlPolicies(List<ApplicationControlPolicyContract> policies)
        {
            var itemsOfInterest = new HashSet<Guid>();
            foreach (var p in policies) {
                try {
                    ProcessPolicy(p, itemsOfInterest);
                } catch (Exception e) {
                    Logger.Exception(e, "Error processing ACS policy \"{0}\" \"{1}\".", p.Name, p.ItemId);
                }
            }
            UpdateItemsOfInterest(itemsOfInterest);
        }

        private void UpdateItemsOfInterest(HashSet<Guid> itemsOfInterest)
        {
            // With an empty set, nothing is registered and filter references are not walked at
            // all.
            if (itemsOfInterest.Count == 0)
                return;
            ClientItemManager.RegisterInterest(itemsOfInterest);
            // The filter walk below reads the FileFilter items this fetch puts in the cache.
            ClientItemManager.GetItems(itemsOfInterest, ItemUpdateMode.ReturnCachedForInterestingItems);
            // query  the database for filter references for the things we are interested in, etc...
            // order of loading is important here because we are processing the items we download
            ProcessFilterReferences();
        }

        /// <summary>
        /// Each pass reads every FileFilter item and collects ids referenced by items not yet
        /// processed. It then registers and fetches those ids, and stops when a pass collects
        /// nothing. Example: F1 includes F2; pass one processes F1 and fetches F2; pass two
        /// processes F2, finds no references and ends.
        /// </summary>
        private void ProcessFilterReferences()
        {
            // Keep track of the items we've already processed.
            // We do this to avoid the potential of getting
            // stuck in an endless loop due to
            // circular dependency in filter references.
            var alreadyProcessed = new HashSet<Guid>();
            while (true) {
                var tempItemsOfInterest = new HashSet<Guid>();
                var filterClientItems = ClientItemManager.GetItemsByType(ClientItemTypes.FileFilter).Values;
                ProcessFilterReferences(filterClientItems, alreadyProcessed, tempItemsOfInterest);
                if (tempItemsOfInterest.Count == 0) {
                    break;
                }
                ClientItemManager.RegisterInterest(tempItemsOfInterest);
                ClientItemManager.GetItems(tempItemsOfInterest, ItemUpdateMode.ReturnCachedForInterestingItems);
            }
        }

        /// <summary>
        /// Adds to itemsOfInterest only from filters absent from alreadyProcessed; ids already
        /// fetched are added again if a new filter references them.
        /// </summary>
        private void ProcessFilterReferences(IEnumerable<ClientItem> filterClientItems, HashSet<Guid> alreadyProcessed, HashSet<Guid> itemsOfInterest)
        {
            foreach (var filterClientItem in filterClientItems)
            {
                try
                {
                    if (!alreadyProcessed.Contains(filterClientItem.ItemId))
                    {
                        // A contract of none of the three filter types adds nothing but is still
                        // marked processed.
                        var fsfilter = filterClientItem.InnerContract as FileSpecificationFilterContract;
                        if (fsfilter != null)
                        {
                            ProcessFileSpecFilter(fsfilter, itemsOfInterest);
                        }
                        var ppfilter = filterClientItem.InnerContract as ParentProcessFilterContract;
                        if (ppfilter != null)
                        {
                            ProcessParentProcFilter(ppfilter, itemsOfInterest);
                        }
                        var sfilter = filterClientItem.InnerContract as SecondaryFileFilterContract;
                        if (sfilter != null) {
                            ProcessSecFilter(sfilter, itemsOfInterest);
                        }

                    }
                }
                catch (Exception e)
                {
                    Logger.Exception(e, "Error processing file filter {0}.", filterClientItem.ItemId);
                }
                finally
                {
                    // Marking in finally means a filter that throws is not retried later in the
                    // same walk.
                    alreadyProcessed.Add(filterClientItem.ItemId);
                }
            }
        }

        /// <summary>
        /// Null id lists are skipped; the shared HashSet absorbs ids repeated across policies.
        /// </summary>
        private void ProcessPolicy(ApplicationControlPolicyContract policy, HashSet<Guid> itemsOfInterest)
        {
            policy.ApplicationActionIds?.ForEach(aa => itemsOfInterest.Add(aa));
            policy.ChildApplicationActionIds?.ForEach(ca => itemsOfInterest.Add(ca));
            policy.ManditoryFilterIds?.ForEach(mf => itemsOfInterest.Add(mf));
            policy.NegativeFileFilterIds?.ForEach(nf => itemsOfInterest.Add(nf));
            policy.PositiveFileFilterIds?.ForEach(pf => itemsOfInterest.Add(pf));
        }

        private void ProcessFileSpecFilter(FileSpecificationFilterContract filter, HashSet<Guid> itemsOfInterest)
        {
            // A null filter or a null id list adds no ids.
            filter?.ExcludeFilterIds?.ForEach(id => itemsOfInterest.Add(id));
            filter?.IncludeFilterIds?.ForEach(id => itemsOfInterest.Add(id));
            filter?.ManditoryFilterIds?.ForEach(id => itemsOfInterest.Add(id));
        }
        /// <summary>
        /// Collects the same three id lists as ProcessFileSpecFilter.
        /// </summary>
        private void ProcessParentProcFilter(ParentProcessFilterContract filter, HashSet<Guid> itemsOfInterest)
        {
            filter?.ExcludeFilterIds?.ForEach(id => itemsOfInterest.Add(id));
            filter?.IncludeFilterIds?.ForEach(id => itemsOfInterest.Add(id));
            filter?.ManditoryFilterIds?.ForEach(id => itemsOfInterest.Add(id));
        }
        /// <summary>
        /// Secondary filters contribute only their FilterIds.
        /// </summary>
        private void ProcessSecFilter(SecondaryFileFilterContract filter, HashSet<Guid> itemsOfInterest)
        {
            filter?.FilterIds?.ForEach(id => itemsOfInterest.Add(id));
        }

        /// <summary>
        /// Picks the config policy with the lowest Priority number. The comparison is strict, so
        /// ties keep the earlier policy: priorities 5, 2, 2 select the first 2.
        /// </summary>
        private void ProcessConfigPolicies(IEnumerable<ApplicationControlConfigPolicyContract> configs)
        {
            Logger.Verbose("About to process config policies");
            try {
                // An empty list logs an error and leaves the send interval unchanged.
                if (configs.Count() == 0) {
                    Logger.Error("No application control configuration policies found.");
                    return;
                }

                ApplicationControlConfigPolicyContract highPriorityConfig =
                    configs.Aggregate((ApplicationControlConfigPolicyContract curMin, ApplicationControlConfigPolicyContract x)
                        => (curMin == null || x.Priority < curMin.Priority) ? x : curMin);

                if (highPriorityConfig != null) {
                    Logger.Info("Using application control configuration policy {0} with priority ({1})", highPriorityConfig.ItemId, highPriorityConfig.Priority);
                    // IntervalEvents is in minutes, and zero or less leaves the interval
                    // unchanged; a value of 1 becomes 60000 ms, which the setter accepts.
                    if (highPriorityConfig.IntervalEvents > 0)
                        SendEventsInterval = TimeSpan.FromMinutes(highPriorityConfig.IntervalEvents);
                }
            } catch (Exception e) {
                Logger.Exception(e, "Failed to load application control configuration policy");
            }
        }
    }
}
