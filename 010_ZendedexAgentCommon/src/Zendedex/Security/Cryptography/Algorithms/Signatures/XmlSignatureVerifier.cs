/*
 * Checks XML-DSig signatures on an element and reports the outcome in a result object instead of
 * throwing for a bad signature. Both Verify overloads end in Check, which refuses a signature
 * whose method is not allowed or which does not reference the whole element, and then tries each
 * certificate; CoversElement does the reference test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Logging;
using Zendedex.Security.Cryptography.Algorithms.Keys;

namespace Zendedex.Security.Cryptography.Algorithms.Signatures
{
    /// <summary>
    /// Verifies XML-DSig signatures over an element against a set of trusted certificates. Only the
    /// signature methods of the provider's allowed algorithms are accepted, and a signature must
    /// cover the whole element (reference "" or "#" + the element's Id). Only the signature is
    /// checked with each certificate's public key: the certificates are trusted as given, with no
    /// chain, usage or date check.
    /// </summary>
    public sealed class XmlSignatureVerifier : IXmlSignatureVerifier
    {
        private readonly IApplicationLog _log;
        /// <summary>
        /// Read on each Check; only its IXmlSignatureAlgorithm entries supply allowed methods.
        /// </summary>
        private readonly IClientItemSignatureAlgorithmProvider _algorithmProvider;

        public XmlSignatureVerifier(IApplicationLog log, IClientItemSignatureAlgorithmProvider algorithmProvider)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _algorithmProvider = algorithmProvider ?? throw new ArgumentNullException(nameof(algorithmProvider));
        }

        public XmlSignatureVerificationResult Verify(XmlElement signedElement, IEnumerable<Certificate2> certificates)
        {
            if (signedElement == null)
                throw new ArgumentNullException(nameof(signedElement));

            // Only direct children in the XML-DSig namespace count; a signature nested deeper is
            // ignored.
            var signatures = signedElement.ChildNodes.OfType<XmlElement>()
                .Where(e => e.LocalName == "Signature" && e.NamespaceURI == SignedXml.XmlDsigNamespaceUrl)
                .ToList();
            // No signature gives Valid false with no VerificationException.
            if (signatures.Count == 0)
            {
                _log.Verbose("The XML element has no enveloped signature");
                return new XmlSignatureVerificationResult();
            }

            // Null certificates count as none, so no signature can verify.
            var certificateList = certificates?.ToList() ?? new List<Certificate2>();
            var result = new XmlSignatureVerificationResult();
            // Stops at the first valid signature; otherwise the last signature's result is
            // returned and the reasons for earlier ones are dropped.
            foreach (var signature in signatures)
            {
                result = Check(signature, signedElement, certificateList);
                if (result.Valid)
                    break;
            }

            return result;
        }

        public XmlSignatureVerificationResult Verify(XmlElement signature, XmlElement signedElement, IEnumerable<Certificate2> certificates)
        {
            if (signature == null)
                throw new ArgumentNullException(nameof(signature));
            if (signedElement == null)
                throw new ArgumentNullException(nameof(signedElement));

            return Check(signature, signedElement, certificates?.ToList() ?? new List<Certificate2>());
        }

        private XmlSignatureVerificationResult Check(XmlElement signature, XmlElement signedElement, IReadOnlyList<Certificate2> certificates)
        {
            try
            {
                // The signature element may stand in another document (detached): references are
                // still resolved against the signed element's document.
                var signedXml = new SignedXml(signedElement);
                // A malformed signature element throws here and comes back through the catch as an
                // invalid result.
                signedXml.LoadXml(signature);

                var allowedMethods = _algorithmProvider.GetAllAlgorithms()
                    .OfType<IXmlSignatureAlgorithm>()
                    .Select(a => a.SignatureMethod);
                // Exact ordinal match of the URI; if the provider allows no XML algorithm, every
                // signature is refused here.
                if (!allowedMethods.Contains(signedXml.SignatureMethod, StringComparer.Ordinal))
                {
                    return Invalid(new CryptographicException(
                        $"The signature method {signedXml.SignatureMethod} is not an allowed signature algorithm"));
                }

                // Without this, a signature whose references cover only another part of the
                // document would count for this element.
                if (!CoversElement(signedXml, signedElement))
                {
                    return Invalid(new CryptographicException(
                        $"The signature does not reference the whole <{signedElement.Name}> element"));
                }

                foreach (var certificate in certificates)
                {
                    if (signedXml.CheckSignature(certificate.X509Certificate, true))
                        return new XmlSignatureVerificationResult { Valid = true };
                }

                // Also reached with no certificates, logging a count of 0; the result has no
                // VerificationException.
                _log.Verbose($"The XML signature does not verify with any of {certificates.Count} trusted certificates");
                return new XmlSignatureVerificationResult();
            }
            catch (Exception ex)
            {
                return Invalid(ex);
            }
        }

        private static bool CoversElement(SignedXml signedXml, XmlElement signedElement)
        {
            // Tried as Id, then ID, then id; GetAttribute gives an empty string when absent, so
            // Id="" with ID="p1" yields p1.
            var id = signedElement.GetAttribute("Id");
            if (string.IsNullOrEmpty(id))
                id = signedElement.GetAttribute("ID");
            if (string.IsNullOrEmpty(id))
                id = signedElement.GetAttribute("id");

            // Any one matching reference suffices. With no id, only an empty URI matches; with id
            // p1, "#p1" matches and "#p2" does not.
            return signedXml.SignedInfo.References.OfType<Reference>().Any(r =>
                r.Uri == string.Empty || (!string.IsNullOrEmpty(id) && r.Uri == "#" + id));
        }

        private static XmlSignatureVerificationResult Invalid(Exception exception)
        {
            return new XmlSignatureVerificationResult { Valid = false, VerificationException = exception };
        }
    }
}
