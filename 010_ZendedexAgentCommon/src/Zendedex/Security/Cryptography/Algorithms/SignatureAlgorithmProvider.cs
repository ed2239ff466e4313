using System;
using System.Collections.Generic;
using System.Linq;
using Zendedex.Logging;

namespace Zendedex.Security.Cryptography.Algorithms
{
    /// <summary>
    /// Holds the signature algorithms that are allowed for one use. The list is built on first use
    /// and kept for the life of the provider.
    /// </summary>
    public abstract class SignatureAlgorithmProvider
    {
        protected readonly Lazy<IEnumerable<ISignatureAlgorithm>> _algorithms;
        private readonly IApplicationLog _log;

        protected SignatureAlgorithmProvider(Func<IEnumerable<ISignatureAlgorithm>> algorithms,
            DefaultSignatureAlgorithmProviderConfiguration configuration, IApplicationLog log)
        {
            if (algorithms == null)
                throw new ArgumentNullException(nameof(algorithms));
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            _log = log ?? throw new ArgumentNullException(nameof(log));
            _algorithms = new Lazy<IEnumerable<ISignatureAlgorithm>>(() =>
            {
                var allowed = (algorithms() ?? Enumerable.Empty<ISignatureAlgorithm>()).ToList().AsReadOnly();
                if (allowed.Count == 0)
                    _log.Warning($"{GetType().Name}: no signature algorithm is allowed");

                return allowed;
            });
        }

        /// <summary>
        /// All allowed algorithms, in order of preference.
        /// </summary>
        public IEnumerable<ISignatureAlgorithm> GetAllAlgorithms()
        {
            return _algorithms.Value;
        }
    }
}
