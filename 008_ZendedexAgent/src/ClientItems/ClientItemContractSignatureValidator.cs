/*
 * Checks that a client item's contract XML is signed by one of the agent's server certificates,
 * unless the local "agentpolicies" configuration turns the requirement off. The constructor fills
 * in any missing dependency through service location, reads the policy and sets up the certificate
 * sequence and the XML signature verifier. ValidateContractXml first tries a signature embedded in
 * the contract, then each detached signature in turn. Any failure reaches the caller as an
 * InvalidContractXmlException.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Exceptions;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Logging;
using Zendedex.NETStandardShim.Xml;
using Zendedex.Security;
using Zendedex.Security.Cryptography.Algorithms;
using Zendedex.Security.Cryptography.Algorithms.Keys;
using Zendedex.Security.Cryptography.Algorithms.Signatures;

#endregion

namespace Zendedex.Agent.ClientItems
{
    [Export(typeof(IClientItemValidator))]
    public sealed class ClientItemContractSignatureValidator : IClientItemValidator
    {
        /// <summary>
        /// Starts as true, so signing is enforced unless the configuration holds the key with a
        /// false value.
        /// </summary>
        private bool _requireSignedClientItems = true;
        private readonly IEnumerable<Certificate2> _certs;
        private readonly IApplicationLog _log;
        private readonly IAgentCertificateStore _certStore;
        private readonly IXmlSignatureVerifier _xmlVerifier;

        /// <summary>
        /// Leaves every dependency unset and the signing requirement at its default of true.
        /// </summary>
        public ClientItemContractSignatureValidator()
        {
        }

        public ClientItemContractSignatureValidator(
            IAgentCertificateStore certStore,
            ILocalConfigurationManager localConfig,
            IApplicationLog log,
            IClientItemSignatureAlgorithmProvider clientItemSignatureAlgorithmProvider)
        {
            _certStore = certStore ?? Elderen.ServiceLocation.Resolve<IAgentCertificateStore>();
            _log = log ?? Elderen.ServiceLocation.Resolve<IApplicationLog>();
            if (clientItemSignatureAlgorithmProvider == null)
                clientItemSignatureAlgorithmProvider = Elderen.ServiceLocation.Resolve<IClientItemSignatureAlgorithmProvider>();

            if (localConfig == null)
                localConfig = Elderen.ServiceLocation.Resolve<ILocalConfigurationManager>();

            var agentPolicies = localConfig.GetConfiguration("agentpolicies");
            if (agentPolicies != null)
            {
                var isRequired = false;
                // The flag is overwritten only when the key is found, so the initial false of
                // isRequired never applies on its own.
                if (agentPolicies.TryGetValue("RequireSignedClientItems", out isRequired))
                    _requireSignedClientItems = isRequired;
            }

            // The LINQ chain is deferred, so ServerCertificates is read again, and new
            // Certificate2 wrappers are made, each time _certs is enumerated. A null certificate
            // list yields an empty sequence.
            _certs = new[] { _certStore }
                .SelectMany(s => s.ServerCertificates ?? Enumerable.Empty<X509Certificate2>())
                .Select(c => new Certificate2(c));

            _xmlVerifier = new XmlSignatureVerifier(_log, clientItemSignatureAlgorithmProvider);
        }

        public void ValidateContractXml(Guid itemId, string contractXml, string[] detachedSignatures = null)
        {
            // With the policy off, the XML is not even parsed, so malformed content passes here.
            if (!_requireSignedClientItems)
                return;

            try
            {
                var doc = new XmlDocumentShim();
                doc.LoadXml(contractXml);

                // Checks a signature carried inside the contract's root element.
                var result = _xmlVerifier.Verify(doc.DocumentElement, _certs);

                // If the document was not determined valid (false) but detached signatures were provided, then test those signatures against the document.
                if (!result.Valid && detachedSignatures?.Length > 0)
                {
                    try
                    {
                        // Determine if any of the detached signatures pass.  Short circuit the loop if so.
                        foreach (var detachedSignatureXml in detachedSignatures)
                        {
                            var detachedSigDoc = new XmlDocumentShim();
                            detachedSigDoc.LoadXml(detachedSignatureXml);

                            // Each detached signature is checked against the contract's root
                            // element. If none passes, result holds the last attempt's invalid
                            // outcome.
                            result = _xmlVerifier.Verify(detachedSigDoc.DocumentElement, doc.DocumentElement, _certs);

                            // Break out of the loop if we have successfully validated a signed document.
                            if (result.Valid) break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // After a failure here, result is still invalid, so the throw below still
                        // happens.
                        _log.Exception(ex, "Failure while verifying detached signatures");
                    }
                }

                // A verification exception is only logged. Validity alone decides whether to
                // throw.
                if (result.VerificationException != null)
                {
                    _log.Exception(result.VerificationException,
                        "Failed to verify client item. Verify client items are signed by an allowed algorithm.");
                }

                if (!result.Valid)
                    throw new InvalidXmlSignatureException();
            }
            catch (Exception ex)
            {
                // This also catches the InvalidXmlSignatureException above and any parse error, so
                // callers only ever receive this wrapper, carrying the item id and the raw XML.
                throw new InvalidContractXmlException($"Error validating the signature for item {itemId} contract XML", ex) { ItemId = itemId, ContractXml = contractXml };
            }
        }
    }
}
