/*
 * Names RSA-SHA256 for XML signatures: a fixed id to allow or forbid it, and its XML-DSig method
 * URI.
 */
using System;
using System.Security.Cryptography.Xml;

namespace Zendedex.Security.Cryptography.Algorithms.Signatures
{
    public sealed class RsaSha256XmlSignatureAlgorithm : IXmlSignatureAlgorithm
    {
        public static readonly Guid AlgorithmId = new Guid("fadc1275-688d-4a15-88f3-eb602eca83eb");

        public Guid Id => AlgorithmId;

        public string SignatureMethod => SignedXml.XmlDsigRSASHA256Url;
    }
}
