using System;

namespace Zendedex.Security.Cryptography.Algorithms
{
    /// <summary>
    /// A signature algorithm the platform can allow or forbid by its id.
    /// </summary>
    public interface ISignatureAlgorithm
    {
        Guid Id { get; }
    }
}
