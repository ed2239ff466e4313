/*
 * Sends agent events, either a plain event or an inventory event tagged with target and policy
 * ids.
 */
using Zendedex.Agent.Common.Events;
using Elderen.Data.Contracts.Agent.Events;
using System;

namespace Zendedex.Agent.DirectoryServices
{
    public interface IAgentEventTransport
    {
        void SendEvent(BaseEvent e);
        void SendEvent(InventoryEvent ie, Guid targetId, Guid policyId);
    }
}
