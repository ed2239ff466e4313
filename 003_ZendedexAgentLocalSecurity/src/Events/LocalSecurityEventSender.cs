/*
 * Wraps raw event XML in an XmlEvent with a fresh EventId per call and hands it to EventTransport.
 * Any failure is logged and rethrown, so the caller still sees it.
 */
using System;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Runtime;
using Elderen.Data.Contracts.Agent.Events;

namespace Zendedex.Agent.LocalSecurity.Events
{

    /// <summary>
    /// Exported as the ILocalSecurityEventSender implementation.
    /// </summary>
    [Export(typeof(ILocalSecurityEventSender))]
    public class LocalSecurityEventSender : ILocalSecurityEventSender
    {
        public void SendEvent(Guid agentId, Guid platformId, Guid targetId, string eventXml)
        {
            try
            {
                var evt = new XmlEvent { AgentId = agentId, EventId = Guid.NewGuid(), PlatformId = platformId, TargetId = targetId, EventXml = eventXml };
                EventTransport.SendEvent(evt);
            }
            catch (Exception)
            {
                Logger.Error("Error sending event to server.");
                throw;
            }
        }
    }
}
