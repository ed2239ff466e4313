using System;
using System.Collections.Generic;
using System.Linq;
using Elderen;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ResourceDiscovery;
using Elderen.Diagnostics;
using Unity;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Events;

namespace Zendedex.Agent
{
    /// <summary>The members of the local control that the local web API serves.</summary>
    public partial class LocalControlHandler
    {
        public void Register() => _agentController.Register();

        /// <summary>True when the agent can send events: it is registered and has an event transport.</summary>
        public bool CheckEvents() =>
            _agentController.IsRegistered && ServiceLocation.DefaultUnityContainer.IsRegistered<ISignedEventTransport>();

        public IEnumerable<ApplicablePolicy> GetApplicablePolicies() =>
            ServiceLocation.Resolve<IClientItemManager>().ApplicablePolicies.Values
                .Select(item => new ApplicablePolicy { PolicyId = item.ItemId, ClientItem = item })
                .ToList();

        public IEnumerable<DiscoverableResources> GetDiscoverableResources()
        {
            using (var ar = _agentRegistrationFactory.Create())
                return ar.GetDiscoverableResources(_agentId);
        }

        /// <summary>The server finds the resource by its type key values, or creates it when asked to; null when it has none.</summary>
        public Guid? ResolveResource(Guid resourceTypeId, Guid resourceTypeKeyId, string[] keyValues, bool matchDerivedTypes,
            bool createResource, string newResourceName, string newResourceDescription)
        {
            using (var ar = _agentRegistrationFactory.Create())
                return ar.ResolveResource(_agentId, resourceTypeId, resourceTypeKeyId, keyValues, matchDerivedTypes, createResource, newResourceName, newResourceDescription);
        }

        /// <summary>The task instances the server has queued for this agent, as scheduled.</summary>
        public IEnumerable<TaskExecutionInstanceStatus> GetTaskInstances()
        {
            using (var ar = _agentRegistrationFactory.Create())
                return ar.GetPendingTaskExecutionInstances(_agentId)
                    .Select(t => new TaskExecutionInstanceStatus { InstanceId = t.InstanceId, CommandId = t.CommandId, InstanceState = RemoteTaskInstanceState.Scheduled })
                    .ToList();
        }
    }
}
