using Elderen.Data.Contracts.Agent.Events;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>Signs an event and hands it to the <see cref="ISignedEventTransport"/>.</summary>
    public interface IEventTransport
    {
        void SendEvent(BaseEvent baseEvent);
    }
}
