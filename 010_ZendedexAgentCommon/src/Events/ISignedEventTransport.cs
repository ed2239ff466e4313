/*
 * Contract for sending an already signed event's XML with its id.
 */
using System;

namespace Zendedex.Agent.Common.Events
{
    public interface ISignedEventTransport
    {
        void SendEvent(Guid eventId, string signedXmlEvent);
    }
}
