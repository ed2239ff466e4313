using System;
using System.ComponentModel.Composition;
using System.Xml.Linq;
using Elderen;
using Elderen.Data.Contracts.Agent.Events;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Events;

namespace Zendedex.Agent.DirectoryServices.Export
{
    /// <summary>
    /// Sends directory events through the agent's event transport (signed, queued for upload to
    /// the management server).
    /// </summary>
    [Export(typeof(IAgentEventTransport))]
    public sealed class AgentEventTransport : IAgentEventTransport
    {
        /// <summary>The server-side receiver of directory import events.</summary>
        public static Guid DefaultDirectoryServicesEventTargetId { get; } = new Guid("c7a4e0d2-5b1f-4e8a-9d36-2f1b8c4e7a90");

        public void SendEvent(BaseEvent e) => EventTransport.SendEvent(e);

        /// <summary>An XML event with the inventory; the policy id goes into the inventory's params.</summary>
        public void SendEvent(InventoryEvent ie, Guid targetId, Guid policyId)
        {
            var state = ServiceLocation.Resolve<IAgentState>();
            ie.Params.SetAttributeValue("policyId", policyId);
            SendEvent(new XmlEvent
            {
                AgentId = state.Id,
                EventId = Guid.NewGuid(),
                PlatformId = state.PlatformId ?? Guid.Empty,
                TargetId = targetId,
                EventXml = ie.Element.ToString(SaveOptions.DisableFormatting)
            });
        }
    }
}
