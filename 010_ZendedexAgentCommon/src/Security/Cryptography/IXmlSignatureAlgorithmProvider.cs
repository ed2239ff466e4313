using Zendedex.Security.Cryptography.Algorithms.Signatures;

namespace Zendedex.Agent.Common.Security.Cryptography
{
    /// <summary>
    /// The signature algorithm the agent signs its XML (events) with.
    /// </summary>
    public interface IXmlSignatureAlgorithmProvider
    {
        IXmlSignatureAlgorithm GetDefaultSignatureAlgorithm();
    }
}
