/*
 * Hash factory for SHA-384 under HashAlgorithms.SHA384Id, with one SHA384.Create instance per
 * thread.
 */
using System.Security.Cryptography;

namespace Zendedex.Security.Cryptography.Algorithms.Hashes
{
    public sealed class SHA384HashAlgorithmInstanceFactory : HashAlgorithmInstanceFactory
    {
        public SHA384HashAlgorithmInstanceFactory() : base(HashAlgorithms.SHA384Id, SHA384.Create)
        {
        }
    }
}
