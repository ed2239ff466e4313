using System.Collections.Generic;

namespace Zendedex.Security.Cryptography.Algorithms
{
    /// <summary>
    /// Hash algorithms per purpose. By default file hashes use SHA-256 and inventory uses SHA-1
    /// and SHA-256.
    /// </summary>
    public class DefaultHashAlgorithmFactoryConfiguration
    {
        public IEnumerable<HashAlgorithmPurposeConfiguration> AlgorithmConfiguration { get; set; } = new[]
        {
            new HashAlgorithmPurposeConfiguration
                {Purpose = HashAlgorithmPurposes.WindowsFileHash, AlgorithmIds = new[] {HashAlgorithms.SHA256Id}},
            new HashAlgorithmPurposeConfiguration
                {Purpose = HashAlgorithmPurposes.SudoFileHash, AlgorithmIds = new[] {HashAlgorithms.SHA256Id}},
            new HashAlgorithmPurposeConfiguration
            {
                Purpose = HashAlgorithmPurposes.InventoryHash,
                AlgorithmIds = new[] {HashAlgorithms.SHA1Id, HashAlgorithms.SHA256Id}
            }
        };
    }
}
