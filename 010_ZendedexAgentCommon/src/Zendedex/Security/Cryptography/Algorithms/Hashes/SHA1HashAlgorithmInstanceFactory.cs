/*
 * SHA-1 factory under HashAlgorithms.SHA1Id, separate from the id used for non-security SHA-1.
 */
using System.Security.Cryptography;

namespace Zendedex.Security.Cryptography.Algorithms.Hashes
{
    public sealed class SHA1HashAlgorithmInstanceFactory : HashAlgorithmInstanceFactory
    {
        public SHA1HashAlgorithmInstanceFactory() : base(HashAlgorithms.SHA1Id, SHA1.Create)
        {
        }
    }
}
