namespace Zendedex.Security.Cryptography.Algorithms.Signatures
{
    /// <summary>
    /// A signature algorithm of XML-DSig, known by its SignatureMethod URI.
    /// </summary>
    public interface IXmlSignatureAlgorithm : ISignatureAlgorithm
    {
        string SignatureMethod { get; }
    }
}
