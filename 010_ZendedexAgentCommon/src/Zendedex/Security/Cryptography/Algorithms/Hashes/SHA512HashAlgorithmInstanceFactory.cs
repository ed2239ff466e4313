/*
 * Hash factory for SHA-512 under HashAlgorithms.SHA512Id, with one SHA512.Create instance per
 * thread.
 */
using System.Security.Cryptography;

namespace Zendedex.Security.Cryptography.Algorithms.Hashes
{
    public sealed class SHA512HashAlgorithmInstanceFactory : HashAlgorithmInstanceFactory
    {
        public SHA512HashAlgorithmInstanceFactory() : base(HashAlgorithms.SHA512Id, SHA512.Create)
        {
        }
    }
}
