using System;

namespace Zendedex.Security.Cryptography.Algorithms
{
    /// <summary>
    /// Ids of the hash algorithms, as stored with hashes and sent to the server.
    /// </summary>
    public static class HashAlgorithms
    {
        public static readonly Guid MD5Id = new Guid("a9353dee-f889-4168-b0c2-aa1e12fbd6f7");
        public static readonly Guid SHA1Id = new Guid("4ab45e6a-f544-40fe-a82c-9ac7bc74c97a");

        /// <summary>
        /// SHA-1 used only to identify content (e.g. file inventory), never for a security decision.
        /// </summary>
        public static readonly Guid SHA1ForNonSecurityId = new Guid("6cda95e4-2606-414f-b0b3-a4b587ff4d25");

        public static readonly Guid SHA256Id = new Guid("805217cf-3117-4037-a023-de1d3c85d9d7");
        public static readonly Guid SHA384Id = new Guid("6c4cd31e-1eda-4a09-b3de-f1f97b65539e");
        public static readonly Guid SHA512Id = new Guid("5f03a4ad-d3a1-4012-9982-e4ec4051b309");
    }
}
