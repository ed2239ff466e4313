using System;

namespace Zendedex.Agent.TaskScheduler
{
    /// <summary>
    /// Lets a typed handler be stored and called through the untyped ITypedHandlerContainer.
    /// </summary>
    public class TypedHandlerContainer<T> : ITypedHandlerContainer
    {
        private readonly Action<T> _handler;

        /// <summary>
        /// Initializes a new instance of the <see cref="TypedHandlerContainer{T}"/> class.
        /// </summary>
        /// <param name="handler">The handler.</param>
        public TypedHandlerContainer(Action<T> handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// Invokes the handler.
        /// </summary>
        /// <param name="obj">The obj.</param>
        public void Invoke(object obj)
        {
            // Throws InvalidCastException if obj is not a T; a null handler makes the call a
            // no-op.
            if (_handler != null) _handler((T) obj);
        }

        /// <summary>
        /// Invokes the handler.
        /// </summary>
        /// <param name="obj1">The obj passed to the handler.</param>
        /// <param name="obj2">The obj2.</param>
        public void Invoke(object obj1, object obj2)
        {
            // The second argument is ignored.
            Invoke(obj1);
        }
    }
}
