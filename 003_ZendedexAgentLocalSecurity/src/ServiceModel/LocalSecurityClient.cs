/*
 * Calls a LocalSecurity.svc endpoint under an agent base address over HTTPS with
 * client-certificate authentication. CreateClient builds the binding and credentials. Each
 * operation logs its ids at verbose level, then forwards the call unchanged to the channel.
 */
using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Elderen.Data.Contracts.Agent.LocalSecurity.Services;
using Zendedex.NETStandardShim.ServiceModel;

namespace Zendedex.Agent.LocalSecurity.ServiceModel
{
    public sealed class LocalSecurityClient : ClientBase<ILocalSecurity>, ILocalSecurity
    {
        public LocalSecurityClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }
        /// <summary>
        /// The binding uses transport security, so agentBaseUri must use https. The server
        /// certificate is checked by chain trust using offline revocation data, and
        /// serverCertValidationFunc is handed to the binding separately.
        /// </summary>
        public static LocalSecurityClient CreateClient(Uri agentBaseUri, X509Certificate2 certificate,
            Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> serverCertValidationFunc,
            long maxReceivedMessageSize)
        {
            var binding = new ZendedexBasicHttpBinding
            {
                Name = "LS_BasicHttpBinding",
                AllowCookies = true,
                CertificateValidationFunc = serverCertValidationFunc,
                MaxReceivedMessageSize = maxReceivedMessageSize
            };
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            
            // The relative path resolves against the base as any Uri does, so the trailing slash
            // matters: a base ending in /agent drops that segment and resolves to
            // /LocalSecurity.svc, while one ending in /agent/ resolves to
            // /agent/LocalSecurity.svc.
            var endPointAddress = new EndpointAddress(new Uri(agentBaseUri, "LocalSecurity.svc"));
            return new LocalSecurityClient(binding, endPointAddress)
            {
                ClientCredentials =
                {
                    ClientCertificate = {Certificate = certificate},
                    ServiceCertificate =
                    {
                        SslCertificateAuthentication = new System.ServiceModel.Security.X509ServiceCertificateAuthentication
                        {
                            CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.ChainTrust,
                            RevocationMode = X509RevocationMode.Offline
                        }
                    }
                }
            };
        }

        public Guid RequestPasswordChangeAuthority(Guid agentId, int userRid, string userPassword)
        {
            // The password argument is kept out of the log line; only the ids are written.
            Elderen.Diagnostics.Logger.Verbose($@"RequestPasswordChangeAuthority: AgentId {agentId}, UserRid {userRid}");
            return Channel.RequestPasswordChangeAuthority(agentId, userRid, userPassword);
        }
        public Guid RequestPasswordChangeAuthority2(Guid agentId, int userRid, string userPassword, Guid encryptionProviderId)
        {
            Elderen.Diagnostics.Logger.Verbose($@"RequestPasswordChangeAuthority: AgentId {agentId}, UserRid {userRid}, EncryptionProviderId: {encryptionProviderId}.");
            return Channel.RequestPasswordChangeAuthority2(agentId, userRid, userPassword, encryptionProviderId);
        }
        /// <summary>
        /// Returns whatever string the service sends; no decoding or decryption happens in this
        /// client.
        /// </summary>
        public string RequestPassword(Guid agentId, Guid userId)
        {
            Elderen.Diagnostics.Logger.Verbose($"RequestPassword: AgentId {agentId}, userId {userId}.");
            return Channel.RequestPassword(agentId, userId);
        }
    }
}
