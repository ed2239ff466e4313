using System;
using System.Security.Cryptography;

namespace Zendedex.Security.Cryptography.Algorithms
{
    /// <summary>
    /// Makes instances of one hash algorithm. The factory owns the instances: callers must not
    /// dispose them.
    /// </summary>
    public interface IHashAlgorithmInstanceFactory
    {
        Guid Id { get; }

        Func<HashAlgorithm> CreateFunc { get; }
    }
}
