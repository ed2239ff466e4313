/*
 * Sends an XML event tagged with agent, platform and target ids.
 */
using System;

namespace Zendedex.Agent.LocalSecurity.Events;

public interface ILocalSecurityEventSender
{
    void SendEvent(Guid agentId, Guid platformId, Guid targetId, string eventXml);
}
