namespace Zendedex.Security.Cryptography.Algorithms
{
    /// <summary>
    /// What a hash is computed for; each purpose has its own configured algorithms.
    /// </summary>
    public enum HashAlgorithmPurposes
    {
        WindowsFileHash,
        SudoFileHash,
        InventoryHash
    }
}
