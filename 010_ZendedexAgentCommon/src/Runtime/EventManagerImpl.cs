/*
 * Lets outside callers raise the event through Invoke, and passes the sender and exception handler
 * straight to the base manager.
 */
using System;

namespace Zendedex.Agent.Common.Runtime
{
    public sealed class EventManagerImpl<TEventArgs> : EventManager<TEventArgs>
    {
        public EventManagerImpl(object sender, Action<EventHandler<TEventArgs>, Exception> exceptionHandler) : base(sender, exceptionHandler) { }

        public void Invoke(TEventArgs args)
        {
            OnInvoke(args);
        }
    }
}
