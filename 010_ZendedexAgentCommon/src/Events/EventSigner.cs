using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Elderen.Data.Contracts.Agent.Events;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.Security.Cryptography;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>
    /// Serializes the event with the DataContractSerializer as a <see cref="BaseEvent"/> (the root
    /// names its type with i:type; an XmlEvent's XML stays, unchanged, the text of EventXml) and
    /// appends an enveloped XML signature over the whole document, made with the agent
    /// certificate's private key and the default event signature algorithm. The certificate is in
    /// the signature's KeyInfo.
    /// </summary>
    [Export(typeof(IEventSigner))]
    public sealed class EventSigner : IEventSigner
    {
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(BaseEvent));
        private readonly IXmlSignatureAlgorithmProvider _algorithmProvider;

        public EventSigner(IXmlSignatureAlgorithmProvider algorithmProvider)
        {
            _algorithmProvider = algorithmProvider ?? throw new ArgumentNullException(nameof(algorithmProvider));
        }

        public string Sign(BaseEvent baseEvent)
        {
            if (baseEvent == null)
                throw new ArgumentNullException(nameof(baseEvent));

            var document = new XmlDocument { PreserveWhitespace = true };
            using (var stream = new MemoryStream())
            {
                Serializer.WriteObject(stream, baseEvent);
                stream.Position = 0;
                document.Load(stream);
            }

            var certificate = AgentState.Current.AgentCertificates.Certificate
                ?? throw new InvalidOperationException("The agent has no certificate to sign events with.");
            using (var key = certificate.GetRSAPrivateKey()
                ?? throw new InvalidOperationException("The agent certificate has no RSA private key."))
            {
                var signedXml = new SignedXml(document) { SigningKey = key, KeyInfo = new KeyInfo() };
                signedXml.SignedInfo.SignatureMethod = _algorithmProvider.GetDefaultSignatureAlgorithm().SignatureMethod;
                signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
                var reference = new Reference(string.Empty);
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigExcC14NTransform());
                signedXml.AddReference(reference);
                signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.ComputeSignature();
                document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            }

            return document.OuterXml;
        }
    }
}
