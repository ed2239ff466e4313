using System.Security.Cryptography;

namespace Zendedex.Security.Cryptography.Algorithms.Hashes
{
    /// <summary>
    /// SHA-1 under its own id, for hashes that only identify content.
    /// </summary>
    public sealed class SHA1ForNonSecurityHashAlgorithmInstanceFactory : HashAlgorithmInstanceFactory
    {
        public SHA1ForNonSecurityHashAlgorithmInstanceFactory() : base(HashAlgorithms.SHA1ForNonSecurityId, SHA1.Create)
        {
        }
    }
}
