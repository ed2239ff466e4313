using System;
using Zendedex.Security.Cryptography.Algorithms;

namespace Elderen.Data.Contracts.Agent.Constants
{
    /// <summary>
    /// Algorithm ids as the server's resources name them.
    /// </summary>
    public static class AlgorithmResources
    {
        public static class Hash
        {
            public static readonly Guid Sha1Id = HashAlgorithms.SHA1Id;
        }

        /// <summary>The SHA-1 algorithm id (the same as Hash.Sha1Id).</summary>
        public static readonly Guid Hash_SHA1 = HashAlgorithms.SHA1Id;
    }
}
