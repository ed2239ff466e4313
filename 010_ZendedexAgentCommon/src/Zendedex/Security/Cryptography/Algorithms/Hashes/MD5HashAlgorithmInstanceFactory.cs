/*
 * Hash factory for MD5 under HashAlgorithms.MD5Id, with one MD5.Create instance per thread.
 */
using System.Security.Cryptography;

namespace Zendedex.Security.Cryptography.Algorithms.Hashes
{
    public sealed class MD5HashAlgorithmInstanceFactory : HashAlgorithmInstanceFactory
    {
        public MD5HashAlgorithmInstanceFactory() : base(HashAlgorithms.MD5Id, MD5.Create)
        {
        }
    }
}
