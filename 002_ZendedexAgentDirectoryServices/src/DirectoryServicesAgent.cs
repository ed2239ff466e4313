/*
 * Mirrors the controller's applicable domain-sync policies into the configuration provider: once
 * on OnRun and again each time the controller raises ApplicablePoliciesChanged. It remembers the
 * ids it handed over last time so policies that disappear can be removed. One lock serialises
 * OnRun and every update, because the change event may fire on another thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Elderen.Agent;
using Zendedex.Data.Contracts.Agent.DirectoryServices.Policies;
using Zendedex.Logging;

namespace Zendedex.Agent.DirectoryServices
{
    /// <summary>
    /// Runs under an agent controller: hands the controller's domain-sync policies to the
    /// configuration provider, again whenever the controller's policies change, and removes the
    /// ones that no longer apply.
    /// </summary>
    [Export(typeof(IDirectoryServicesAgent))]
    public sealed class DirectoryServicesAgent : IDirectoryServicesAgent2
    {
        private readonly IDirectoryConfigurationProvider _config;
        private readonly IApplicationLog _log;
        private readonly object _lock = new object();
        private IAgentController _controller;
        /// <summary>
        /// The policy ids passed to the configuration provider in the last update; replaced as a
        /// whole, never edited in place.
        /// </summary>
        private HashSet<Guid> _policyIds = new HashSet<Guid>();

        public DirectoryServicesAgent(IDirectoryConfigurationProvider config, IApplicationLog log)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public void OnRun(IAgentController controller)
        {
            lock (_lock)
            {
                // A second OnRun first detaches from the previous controller, so its changes no
                // longer trigger updates here.
                if (_controller != null)
                    _controller.ApplicablePoliciesChanged -= OnApplicablePoliciesChanged;
                _controller = controller ?? throw new ArgumentNullException(nameof(controller));
                _controller.ApplicablePoliciesChanged += OnApplicablePoliciesChanged;
            }
            // Runs outside the first lock; UpdatePolicies takes the same lock itself, and C# locks
            // are reentrant anyway.
            UpdatePolicies();
        }

        private void OnApplicablePoliciesChanged(object sender, EventArgs e) => UpdatePolicies();

        private void UpdatePolicies()
        {
            lock (_lock)
            {
                var contracts = _controller.GetApplicablePoliciesOfType<DirectoryServicesDomainSyncContract>().ToList();
                var ids = new HashSet<Guid>(contracts.Select(c => c.ItemId));
                // Ids from the last update that the controller no longer lists are removed first.
                // Example: last ids {A, B}, now contracts {B, C}: A is removed, then B and C are
                // handed over.
                foreach (Guid removed in _policyIds.Where(id => !ids.Contains(id)))
                    _config.OnPolicyRemoved(removed);
                // Every current policy is handed over again, changed or not; the provider simply
                // replaces it by ItemId.
                foreach (var contract in contracts)
                    _config.OnPolicyUpdated(contract);
                // Recorded only after the provider has all current policies, so the next update
                // compares against what it actually holds.
                _policyIds = ids;
                _log.Info($"Directory services agent has {contracts.Count} domain sync policies: {string.Join(", ", contracts.Select(c => c.DnsName))}.");
            }
        }
    }
}
