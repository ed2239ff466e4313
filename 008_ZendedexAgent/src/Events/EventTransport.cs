/*
 * Signs an event and hands the signed XML, keyed by the event's id, to a signed-event transport.
 * Either constructor argument passed as null is resolved from the service locator instead.
 */
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Runtime;
using Elderen;
using Elderen.Diagnostics;
using Elderen.Data.Contracts.Agent.Events;

namespace Zendedex.Agent.Events
{
    [Export(typeof(IEventTransport))]
    public sealed class EventTransport : IEventTransport
    {
        private ISignedEventTransport _eventTransport;
        private IEventSigner _eventSigner;

        public EventTransport(ISignedEventTransport eventTransport, IEventSigner eventSigner)
        {
            _eventTransport = eventTransport ?? ServiceLocation.Resolve<ISignedEventTransport>();
            _eventSigner = eventSigner ?? ServiceLocation.Resolve<IEventSigner>();
        }

        public void SendEvent(BaseEvent baseEvent)
        {
            // Signing comes first because the transport receives only the signed XML, never the
            // event object itself.
            var eventXml = _eventSigner.Sign(baseEvent);
            Logger.Info("Sending XML event {0}.", baseEvent.EventId);
            _eventTransport.SendEvent(baseEvent.EventId, eventXml);
        }
    }
}
