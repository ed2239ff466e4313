namespace Zendedex.Security.Cryptography.Algorithms
{
    /// <summary>
    /// Settings of a <see cref="SignatureAlgorithmProvider"/>. The default configuration has none.
    /// </summary>
    public class DefaultSignatureAlgorithmProviderConfiguration
    {
    }
}
