/*
 * Wraps event XML in an XmlEvent, with a fresh EventId for every call, and hands it to
 * EventTransport. Any exception from building or sending is logged and swallowed, so callers get
 * no signal that the event was not delivered.
 */
using System;
using Elderen.Data.Contracts.Agent.Events;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Events;

namespace Zendedex.Agent.FileInventory
{
    namespace Utility
    {
        public static class Events
        {
            public static void SendEvent(Guid agentId, Guid platformId, Guid targetId, string eventXml)
            {
                try
                {
                    var xmlEvent = new XmlEvent
                    {
                        AgentId = agentId,
                        EventId = Guid.NewGuid(),
                        PlatformId = platformId,
                        TargetId = targetId,
                        EventXml = eventXml
                    };

                    EventTransport.SendEvent(xmlEvent);
                }
                catch (Exception e)
                {
                    Logger.Exception(e, "Error sending event to server.");
                }
            }
        }
    }
}
