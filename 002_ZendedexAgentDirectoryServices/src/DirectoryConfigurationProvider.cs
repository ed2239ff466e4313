/*
 * Holds the domain-sync policies in memory, keyed by policy id, so updates and removals act on one
 * policy at a time while lookups search by DNS name. A concurrent dictionary lets the agent's
 * update calls and importers' lookups run from different threads without a lock.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Linq;
using Zendedex.Data.Contracts.Agent.DirectoryServices.Policies;

namespace Zendedex.Agent.DirectoryServices
{
    /// <summary>The domain-sync policies the agent runs by, looked up by DNS name ignoring case.</summary>
    [Export(typeof(IDirectoryConfigurationProvider))]
    public sealed class DirectoryConfigurationProvider : IDirectoryConfigurationProvider
    {
        /// <summary>
        /// Keyed by ItemId, not DNS name, so two policies for the same domain are kept apart;
        /// GetConfiguration then returns whichever the dictionary enumerates first.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DirectoryServicesDomainSyncContract> _byPolicyId = new ConcurrentDictionary<Guid, DirectoryServicesDomainSyncContract>();

        /// <summary>The policy for <paramref name="dnsName"/>; null when none applies.</summary>
        public DirectoryServicesDomainSyncContract GetConfiguration(string dnsName) =>
            _byPolicyId.Values.FirstOrDefault(c => string.Equals(c.DnsName, dnsName, StringComparison.OrdinalIgnoreCase));

        public void OnPolicyUpdated(DirectoryServicesDomainSyncContract contract)
        {
            if (contract == null)
                throw new ArgumentNullException(nameof(contract));
            // Adds a new policy or replaces the stored one with the same ItemId.
            _byPolicyId[contract.ItemId] = contract;
        }

        public void OnPolicyRemoved(Guid removedId)
        {
            // Removing an id that is not stored does nothing.
            _byPolicyId.TryRemove(removedId, out _);
        }
    }
}
