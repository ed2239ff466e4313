using Elderen;
using Elderen.Data.Contracts.Agent.Events;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>Sends an event through the registered <see cref="IEventTransport"/>.</summary>
    public static class EventTransport
    {
        public static void SendEvent(BaseEvent baseEvent) => ServiceLocation.Resolve<IEventTransport>().SendEvent(baseEvent);
    }
}
