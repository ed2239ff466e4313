using System;

namespace Zendedex.Security.Cryptography.Algorithms.Signatures
{
    /// <summary>
    /// Outcome of an XML signature check. VerificationException tells why a signature was
    /// refused, when a reason is known.
    /// </summary>
    public sealed class XmlSignatureVerificationResult
    {
        public bool Valid { get; set; }

        public Exception VerificationException { get; set; }
    }
}
