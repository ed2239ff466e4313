using System;
using System.Collections.Generic;
using System.Linq;
using Zendedex.Logging;

namespace Zendedex.Security.Cryptography.Algorithms
{
    /// <summary>
    /// Picks the enabled hash algorithms configured for a purpose. The configuration is read on
    /// every call, so changes to it take effect at once.
    /// </summary>
    public abstract class HashAlgorithmFactory
    {
        private readonly Lazy<IReadOnlyList<IHashAlgorithmInstanceFactory>> _algorithms;
        private readonly Func<DefaultHashAlgorithmFactoryConfiguration> _configuration;
        private readonly IApplicationLog _log;

        protected HashAlgorithmFactory(Func<IEnumerable<IHashAlgorithmInstanceFactory>> algorithms,
            Func<DefaultHashAlgorithmFactoryConfiguration> configuration, IApplicationLog log)
        {
            if (algorithms == null)
                throw new ArgumentNullException(nameof(algorithms));

            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _algorithms = new Lazy<IReadOnlyList<IHashAlgorithmInstanceFactory>>(
                () => (algorithms() ?? Enumerable.Empty<IHashAlgorithmInstanceFactory>()).ToList());
        }

        /// <summary>
        /// The enabled algorithms configured for the purpose, in configured order, each once. Ids
        /// that match no enabled algorithm are logged and skipped.
        /// </summary>
        public IEnumerable<IHashAlgorithmInstanceFactory> GetAllAlgorithmsForPurpose(HashAlgorithmPurposes purpose)
        {
            var purposeConfiguration = _configuration()?.AlgorithmConfiguration?.FirstOrDefault(c => c.Purpose == purpose);
            if (purposeConfiguration?.AlgorithmIds == null)
            {
                _log.Warning($"No hash algorithms are configured for {purpose}");
                return Enumerable.Empty<IHashAlgorithmInstanceFactory>();
            }

            var result = new List<IHashAlgorithmInstanceFactory>();
            foreach (var algorithmId in purposeConfiguration.AlgorithmIds.Distinct())
            {
                var algorithm = _algorithms.Value.FirstOrDefault(a => a.Id == algorithmId);
                if (algorithm == null)
                {
                    _log.Warning($"Hash algorithm {algorithmId} configured for {purpose} is not enabled");
                    continue;
                }

                result.Add(algorithm);
            }

            return result;
        }
    }
}
