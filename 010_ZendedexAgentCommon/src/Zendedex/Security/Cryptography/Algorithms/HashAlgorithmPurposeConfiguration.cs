using System;
using System.Collections.Generic;

namespace Zendedex.Security.Cryptography.Algorithms
{
    /// <summary>
    /// The hash algorithms (by id, in order) used for one purpose.
    /// </summary>
    public class HashAlgorithmPurposeConfiguration
    {
        public HashAlgorithmPurposes Purpose { get; set; }

        public IReadOnlyList<Guid> AlgorithmIds { get; set; }
    }
}
