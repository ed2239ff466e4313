/*
 * Names RSA-SHA1 for XML signatures: a fixed id to allow or forbid it, and its XML-DSig method
 * URI.
 */
using System;
using System.Security.Cryptography.Xml;

namespace Zendedex.Security.Cryptography.Algorithms.Signatures
{
    public sealed class RsaSha1XmlSignatureAlgorithm : IXmlSignatureAlgorithm
    {
        public static readonly Guid AlgorithmId = new Guid("d26f8511-09f5-4e47-ab89-22e0de64ba07");

        public Guid Id => AlgorithmId;

        public string SignatureMethod => SignedXml.XmlDsigRSASHA1Url;
    }
}
