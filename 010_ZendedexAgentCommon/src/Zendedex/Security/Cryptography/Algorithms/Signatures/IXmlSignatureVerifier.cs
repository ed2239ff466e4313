using System.Collections.Generic;
using System.Xml;
using Zendedex.Security.Cryptography.Algorithms.Keys;

namespace Zendedex.Security.Cryptography.Algorithms.Signatures
{
    public interface IXmlSignatureVerifier
    {
        /// <summary>
        /// Checks the enveloped signatures (ds:Signature children) of the element.
        /// </summary>
        XmlSignatureVerificationResult Verify(XmlElement signedElement, IEnumerable<Certificate2> certificates);

        /// <summary>
        /// Checks a detached signature over the element.
        /// </summary>
        XmlSignatureVerificationResult Verify(XmlElement signature, XmlElement signedElement, IEnumerable<Certificate2> certificates);
    }
}
