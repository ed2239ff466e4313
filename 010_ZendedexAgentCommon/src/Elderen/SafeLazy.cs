using System;

namespace Elderen
{
    /// <summary>
    /// Thread-safe lazy value. Unlike <see cref="Lazy{T}"/>, a factory that throws is not cached:
    /// the next read of <see cref="Value"/> runs the factory again.
    /// </summary>
    public sealed class SafeLazy<T>
    {
        private readonly object _lock = new object();
        private Func<T> _factory;
        private T _value;
        private volatile bool _isValueCreated;

        public SafeLazy(Func<T> factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public T Value
        {
            get
            {
                if (!_isValueCreated)
                {
                    lock (_lock)
                    {
                        if (!_isValueCreated)
                        {
                            _value = _factory();
                            _factory = null;
                            _isValueCreated = true;
                        }
                    }
                }
                return _value;
            }
        }
    }
}
