/*
 * Hash factory for SHA-256 under HashAlgorithms.SHA256Id, with one SHA256.Create instance per
 * thread.
 */
using System.Security.Cryptography;

namespace Zendedex.Security.Cryptography.Algorithms.Hashes
{
    public sealed class SHA256HashAlgorithmInstanceFactory : HashAlgorithmInstanceFactory
    {
        public SHA256HashAlgorithmInstanceFactory() : base(HashAlgorithms.SHA256Id, SHA256.Create)
        {
        }
    }
}
