/*
 * Contract for turning an event into signed XML text.
 */
using Elderen.Data.Contracts.Agent.Events;

namespace Zendedex.Agent.Common.Events
{
    public interface IEventSigner
    {
        /// <summary>The event's XML, signed.</summary>
        string Sign(BaseEvent baseEvent);
    }
}
