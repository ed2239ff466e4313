using System;
using System.Security.Cryptography;
using System.Threading;

namespace Zendedex.Security.Cryptography.Algorithms.Hashes
{
    /// <summary>
    /// Hands out one reusable instance per thread, so callers never dispose what they get.
    /// ComputeHash resets the instance, so reuse is safe on the same thread.
    /// </summary>
    public abstract class HashAlgorithmInstanceFactory : IHashAlgorithmInstanceFactory
    {
        private readonly ThreadLocal<HashAlgorithm> _instance;

        protected HashAlgorithmInstanceFactory(Guid id, Func<HashAlgorithm> create)
        {
            Id = id;
            _instance = new ThreadLocal<HashAlgorithm>(create);
            CreateFunc = () => _instance.Value;
        }

        public Guid Id { get; }

        public Func<HashAlgorithm> CreateFunc { get; }
    }
}
