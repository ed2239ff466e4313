using System;

namespace Zendedex.Agent.Common.Runtime
{
    /// <summary>
    /// An event whose handlers are invoked one by one; an exception of one handler goes to the
    /// exception handler and the others still run.
    /// </summary>
    public abstract class EventManager<TEventArgs>
    {
        private readonly object _sender;
        private readonly Action<EventHandler<TEventArgs>, Exception> _exceptionHandler;

        protected EventManager(object sender, Action<EventHandler<TEventArgs>, Exception> exceptionHandler)
        {
            _sender = sender;
            _exceptionHandler = exceptionHandler;
        }

        public event EventHandler<TEventArgs> Event;

        protected void OnInvoke(TEventArgs args)
        {
            var handlers = Event;
            if (handlers == null)
                return;
            foreach (EventHandler<TEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(_sender, args);
                }
                catch (Exception ex)
                {
                    _exceptionHandler?.Invoke(handler, ex);
                }
            }
        }
    }
}
