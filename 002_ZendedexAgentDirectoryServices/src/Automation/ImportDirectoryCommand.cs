using Elderen.Agent;
using ApplicablePolicy = Zendedex.Agent.Common.Agents.ApplicablePolicy;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Management.Automation;
using System.Threading;
using Zendedex.Agent.DirectoryServices.Importers;
using Zendedex.Data.Contracts.Agent.DirectoryServices.Policies;
using Zendedex.DirectoryServices;

namespace Zendedex.Agent.DirectoryServices.Automation
{
    /// <summary>
    /// A managed command that imports a directory from PowerShell.
    /// </summary>
    [Cmdlet("Invoke", "ImportDirectory")]
    public class ImportDirectoryCommand : BaseDirectoryServicesAgentPSCmdlet
    {
        /// <summary>
        /// Cancelled by StopProcessing (Ctrl+C or pipeline stop) and passed to the import so a long
        /// sync can stop early.
        /// </summary>
        private readonly CancellationTokenSource _cts;

        /// <summary>
        /// Gets or sets the DNS name of the directory to sync.
        /// </summary>
        [Parameter(Position = 0, Mandatory = true)]
        public string DnsName { get; set; }
        /// <summary>
        /// Gets or sets the query to use. If NULL, uses the default Users, Groups, Containers query.
        /// </summary>
        [Parameter(Position = 1, Mandatory = false)]
        public string Query { get; set; }
        /// <summary>
        /// Gets or sets the DNS name of the directory partner.
        /// </summary>
        [Parameter(Position = 2, Mandatory = false)]
        public string DirectoryPartnerDnsName { get; set; }
        /// <summary>
        /// Whether to use LDAPS, defaults to False.
        /// </summary>
        [Parameter(Position = 3, Mandatory = false)]
        public bool? UseLdaps { get; set; }
        /// <summary>
        /// Gets or sets whether to search (enumerate) directory partner configurations.
        /// </summary>
        [Parameter(Position = 4, Mandatory = false)]
        public bool? SearchConfiguration { get; set; }
        /// <summary>
        /// Overrides the default max-events-per-resource queried from the PowerShell resource provider.
        /// This usually does not need to be changed. Events are limited by resource and not by total events to ensure
        /// accounts are evenly dispersed over the resource's lifetime (allowing a server to actually be disabled without
        /// the need to import 10K+ user records so that the server is not accidentally disabled).
        /// </summary>
        [Parameter(Position = 5, Mandatory = false)]
        public int? MaxEventResourceCount { get; set; }
        /// <summary>
        /// Whether or not to use asynchronous look ahead.
        /// </summary>
        [Parameter(Position = 6, Mandatory = false)]
        public bool? UseAsyncLookAhead { get; set; }
        /// <summary>
        /// The total number of look-aheads permitted, shares pool for both root and members.
        /// </summary>
        [Parameter(Position = 7, Mandatory = false)]
        public int? MaxTotalLookAhead { get; set; }
        /// <summary>
        /// Maximum depth for root group look aheads.
        /// </summary>
        [Parameter(Position = 8, Mandatory = false)]
        public int? MaxRootLookAhead { get; set; }
        /// <summary>
        /// The maximum number of member reads (look aheads).
        /// </summary>
        [Parameter(Position = 9, Mandatory = false)]
        public int? MaxMemberLookAhead { get; set; }
        /// <summary>
        /// Whether to re-import the entire directory.
        /// </summary>
        [Parameter(Position = 10, Mandatory = false)]
        public bool? FullSync { get; set; }

        public ImportDirectoryCommand()
        {
            _cts = new CancellationTokenSource();
        }

        protected override void ProcessRecord()
        {
            // Parameters left unset fall back to the default look-ahead settings one by one.
            ImporterLookAheadSettings defaultSettings = ImporterLookAheadSettings.Default;
            ImporterLookAheadSettings lookAheadSettings = new ImporterLookAheadSettings
            {
                UseAsyncLookAhead = UseAsyncLookAhead ?? defaultSettings.UseAsyncLookAhead,
                MaxTotalLookAhead = MaxTotalLookAhead ?? defaultSettings.MaxTotalLookAhead,
                MaxRootLookAhead = MaxRootLookAhead ?? defaultSettings.MaxRootLookAhead,
                MaxMemberLookAhead = MaxMemberLookAhead ?? defaultSettings.MaxMemberLookAhead
            };

            // Limits only apply with async look-ahead, e.g. MaxTotalLookAhead 5 becomes 12 and
            // 5000 becomes 1024; synchronous runs keep the values as given.
            if (lookAheadSettings.UseAsyncLookAhead)
            {
                if (lookAheadSettings.MaxTotalLookAhead < 12) lookAheadSettings.MaxTotalLookAhead = 12;
                if (lookAheadSettings.MaxTotalLookAhead > 1024) lookAheadSettings.MaxTotalLookAhead = 1024;

                if (lookAheadSettings.MaxRootLookAhead < 12) lookAheadSettings.MaxRootLookAhead = 12;
                if (lookAheadSettings.MaxRootLookAhead > 512) lookAheadSettings.MaxRootLookAhead = 512;

                if (lookAheadSettings.MaxMemberLookAhead < 12) lookAheadSettings.MaxMemberLookAhead = 12;
                if (lookAheadSettings.MaxMemberLookAhead > 2048) lookAheadSettings.MaxMemberLookAhead = 2048;
            }

            // When running directly from the core agent, there will be a controller. When running under the legacy Platform Scripting System
            // there will NOT be a controller. To preserve proper use, we create a local controller to prevent problems.
            //
            // This allows us to run the script OUTSIDE of the core agent.
            if (AgentController.Current == null)
            {
                // Resolved and handed to the agent's OnRun before the handler is resolved, so the
                // agent has a controller to read policies from.
                LocalAgentController controller = AgentResolver.Current.Resolve<LocalAgentController>();
                ((IDirectoryServicesAgent2)AgentResolver.Current.Resolve<IDirectoryServicesAgent>()).OnRun(controller);
            }

            // Guid.Empty is passed on when the host set no policy id.
            Guid internalItemId = GetInternalItemId() ?? Guid.Empty;
            ImportDirectoryCommandHandler handler = AgentResolver.Current.Resolve<ImportDirectoryCommandHandler>();
            handler.ProcessRecord(DnsName, internalItemId, Query, DirectoryPartnerDnsName, SearchConfiguration, UseLdaps, MaxEventResourceCount, lookAheadSettings, _cts.Token, FullSync);
        }

        protected override void StopProcessing()
        {
            _cts.Cancel();
            base.StopProcessing();
        }

        protected override void EndProcessing()
        {
            // Disposed only in EndProcessing.
            _cts.Dispose();
            base.EndProcessing();
        }

        /// <summary>
        /// Controller for runs outside the core agent; it reads applicable policies from the local
        /// agent service over its local control channel.
        /// </summary>
        sealed class LocalAgentController : IAgentController
        {
            private readonly Zendedex.Agent.Common.Agents.ILocalControl _local;
            private readonly Zendedex.Serialization.IDataContractSerializer _serializer;
            private readonly Zendedex.Logging.IApplicationLog _log;

            public Guid AgentId => Elderen.Agent.Management.CoreManagementAgent.GetAmsAgentId();

            public IImmutableList<(ApplicablePolicy policy, Func<Elderen.Data.Contracts.Agent.ClientItems.IClientItemContract> getClientItemContract)> ApplicablePolicies
            {
                get
                {
                    try
                    {
                        // Each read asks the service again; contracts stay serialized until their
                        // getter is called.
                        return Deserialize().ToImmutableList();
                    }
                    catch (Exception ex)
                    {
                        _log.Exception(ex, "Remoting exception getting applicable policies, the Zendedex Agent service is likely not running.");
                        // Logged with a hint that the agent service may be down, then rethrown so
                        // the caller still sees the failure.
                        throw;
                    }
                }
            }

            public LocalAgentController(
                Zendedex.Serialization.IDataContractSerializer serializer,
                Zendedex.Logging.IApplicationLog log)
            {
                _local = AgentController.GetLocalControl();

                _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
                _log = log ?? throw new ArgumentNullException(nameof(log));
            }

            public IEnumerable<T> GetApplicablePoliciesOfType<T>() where T : Elderen.Data.Contracts.Agent.ClientItems.IClientItemContract
            {
                foreach ((ApplicablePolicy policy, Func<Elderen.Data.Contracts.Agent.ClientItems.IClientItemContract> getClientItemContract) in ApplicablePolicies)
                {
                    // Policies whose contract fails to deserialize or is not a T are skipped; a
                    // deserialize failure is logged as a warning instead of ending the
                    // enumeration.
                    T instance = default(T);

                    try
                    {
                        if (getClientItemContract() is T asT)
                        {
                            instance = asT;
                        }
                    }
#pragma warning disable CA1031 // Do not catch general exception types
                    catch (Exception ex)
                    {
                        _log.Exception(ex, System.Diagnostics.TraceEventType.Warning, $"Error deserializing contract for policy \"{policy.PolicyId}\".");
                    }
#pragma warning restore CA1031 // Do not catch general exception types

                    if (instance != null)
                    {
                        yield return instance;
                    }
                }
            }

            private IEnumerable<(ApplicablePolicy, Func<Elderen.Data.Contracts.Agent.ClientItems.IClientItemContract>)> Deserialize()
            {
                foreach (ApplicablePolicy policy in _local.GetApplicablePolicies())
                {
                    // Deserialization is deferred in a lambda so one bad policy only fails when
                    // its contract is requested.
                    yield return (policy, () => _serializer.Deserialize<Elderen.Data.Contracts.Agent.ClientItems.IClientItemContract>(policy.ClientItem.Xml));
                }
            }

            public event ApplicablePoliciesChangedEventHandler ApplicablePoliciesChanged;
        }
    }
}
