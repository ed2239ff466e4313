/*
 * The operations the local web API's controllers call on the running agent; LocalWebHost registers
 * the resolved implementation as a singleton for them.
 */
using System;
using System.Collections.Generic;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ResourceDiscovery;

namespace Zendedex.Agent.Common.Agents
{
    /// <summary>What the local web API asks of the running agent.</summary>
    public interface ILocalControl
    {
        bool IsRegistered();

        string GetRegistrationUrl();

        void Register();

        bool CheckEvents();

        IEnumerable<ApplicablePolicy> GetApplicablePolicies();

        IEnumerable<DiscoverableResources> GetDiscoverableResources();

        /// <summary>
        /// Null when the server finds no resource and none is created; ResolveResourceRequest
        /// carries these same values.
        /// </summary>
        Guid? ResolveResource(Guid resourceTypeId, Guid resourceTypeKeyId, string[] keyValues, bool matchDerivedTypes,
            bool createResource, string newResourceName, string newResourceDescription);

        IEnumerable<TaskExecutionInstanceStatus> GetTaskInstances();
    }
}
