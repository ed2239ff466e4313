/*
 * Checks that client item contract XML is accepted only when its enveloped XML signature verifies
 * against a server certificate in an in-memory store, unless configuration lifts the requirement.
 * xUnit builds a new instance per test, so each test gets its own temp configuration directory and
 * empty store, while one server certificate is shared by all. Sign produces signed contracts with
 * a given certificate. NewValidator wires the validator to that store, a configuration read from
 * the temp directory and an algorithm provider over the same configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;
using Zendedex.Agent.ClientItems;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Exceptions;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Logging;

namespace Zendedex.Agent.Tests
{
    public class SignatureValidationTests
    {
        /// <summary>
        /// Holds at most one server certificate. ServerCertificates is null until one is recorded
        /// and a one-element array after, and each recording replaces the last.
        /// </summary>
        private sealed class ServerCertificateStore : IAgentCertificateStore
        {
            public X509Certificate2 Certificate { get; set; }
            public X509Certificate2 ServerCertificate { get; set; }
            public IReadOnlyCollection<X509Certificate2> ServerCertificates => ServerCertificate == null ? null : new[] { ServerCertificate };
            public void RecordServerCertificate(X509Certificate2 certificate) => ServerCertificate = certificate;
        }

        private const string Contract = "<Policy xmlns=\"urn:test\"><Name>Refresh</Name></Policy>";
        /// <summary>
        /// Static, so the 2048-bit key is generated once and reused by every test.
        /// </summary>
        private static readonly X509Certificate2 ServerCertificate = NewCertificate("CN=server");
        /// <summary>
        /// A fresh temp directory per test instance keeps configuration written by one test from
        /// reaching another.
        /// </summary>
        private readonly DirectoryInfo _config = Directory.CreateTempSubdirectory("zendedex-sig-");
        private readonly ServerCertificateStore _store = new ServerCertificateStore();

        internal static X509Certificate2 NewCertificate(string subject)
        {
            // A self-signed RSA 2048 certificate for SHA-256 PKCS#1 signing. Its validity starts
            // one day back so it is already valid when used.
            var request = new CertificateRequest(subject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
            // 1.3.6.1.5.5.7.3.2 is the client authentication extended key usage.
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
        }

        private static string Sign(string xml, X509Certificate2 certificate)
        {
            // Whitespace is preserved so the document serialized by OuterXml matches the one the
            // digest was computed over.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            var signed = new SignedXml(doc) { SigningKey = certificate.GetRSAPrivateKey() };
            signed.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
            // An empty URI references the whole document. The enveloped transform leaves the
            // Signature element out of the digest, which is why it can be appended to the root
            // afterwards.
            var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.ComputeSignature();
            // The signature element is imported and appended as the last child of the root
            // element.
            doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            return doc.OuterXml;
        }

        private ClientItemContractSignatureValidator NewValidator()
        {
            var configuration = new LocalConfigurationManager(_config);
            var log = new ApplicationLog();
            return new ClientItemContractSignatureValidator(_store, configuration, log,
                new ClientItemSignatureAlgorithmProvider(log, new LocalAgentState(configuration)));
        }

        [Fact]
        public void ContractSignedByARecordedServerCertificateIsAccepted()
        {
            var validator = NewValidator();
            // Recorded after the validator was made, as a first registration does.
            _store.RecordServerCertificate(ServerCertificate);
            validator.ValidateContractXml(Guid.NewGuid(), Sign(Contract, ServerCertificate));
        }

        [Fact]
        public void AlteredUnsignedOrForeignContractsAreRefused()
        {
            _store.RecordServerCertificate(ServerCertificate);
            var validator = NewValidator();
            // Editing the element text after signing makes the digest no longer match.
            var altered = Sign(Contract, ServerCertificate).Replace("Refresh", "Remove");
            var itemId = Guid.NewGuid();

            // The refusal carries the id of the item whose contract failed.
            var ex = Assert.Throws<InvalidContractXmlException>(() => validator.ValidateContractXml(itemId, altered));
            Assert.Equal(itemId, ex.ItemId);
            // Unsigned contract.
            Assert.Throws<InvalidContractXmlException>(() => validator.ValidateContractXml(itemId, Contract));
            // Validly signed, but by a certificate that was never recorded in the store.
            Assert.Throws<InvalidContractXmlException>(() => validator.ValidateContractXml(itemId, Sign(Contract, NewCertificate("CN=other"))));
        }

        [Fact]
        public void UnsignedContractIsAcceptedWhenSignaturesAreNotRequired()
        {
            // Writes RequireSignedClientItems=false into the agentpolicies configuration in the
            // same directory the validator reads.
            new LocalConfigurationManager(_config).GetConfiguration("agentpolicies", true).SetValue("RequireSignedClientItems", false);
            NewValidator().ValidateContractXml(Guid.NewGuid(), Contract);
        }
    }
}
