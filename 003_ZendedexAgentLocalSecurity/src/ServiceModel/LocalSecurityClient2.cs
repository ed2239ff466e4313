using System;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using Elderen.Data.Contracts.Agent.LocalSecurity.Services;
using Elderen.Diagnostics;

namespace Zendedex.Agent.LocalSecurity.ServiceModel
{
    /// <summary>
    /// Wrapper around the WCF client.
    /// </summary>
    /// <remarks>
    /// Passing an X509Certificate2 with a private key into the WCF base constructors will throw an exception about the certificate not being newly generated
    /// This wrapper circumvents this.
    /// </remarks>
    public sealed class LocalSecurityClient2 : ClientBase<ILocalSecurity>, ILocalSecurity
    {
        /// <summary>Initializes a new instance of the <see cref="LocalSecurityClient2" /> class.</summary>
        /// <param name="binding">The binding to be used to make calls to the service.</param>
        /// <param name="remoteAddress">The address of the service endpoint.</param>
        public LocalSecurityClient2(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        /// <summary>
        /// Create a client. This client will not be usable until it is opened.
        /// </summary>
        /// <param name="agentBaseUri"></param>
        /// <param name="certificate"></param>
        /// <param name="serverCertValidator"></param>
        /// <param name="maxReceivedMessageSize"></param>
        /// <returns>The client object which can then be opened.</returns>
        public static LocalSecurityClient2 CreateClient(Uri agentBaseUri,
                                                        X509Certificate2 certificate,
                                                        X509CertificateValidator serverCertValidator,
                                                        long maxReceivedMessageSize)
        {
            // Transport security carries the channel over HTTPS, so the base URI is expected to be
            // https.
            var binding = new WSHttpBinding(SecurityMode.Transport)
            {
                Name = "AR_LSHttpBinding",
                AllowCookies = false,
                MaxReceivedMessageSize = maxReceivedMessageSize
            };
            binding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
            // Message security is not available on .NET, so the agent certificate is the TLS
            // client certificate; the message settings are kept but not used by Transport mode.
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            // With no security context each call is authenticated on its own, so no session token
            // has to outlive a call or be renewed.
            binding.Security.Message.EstablishSecurityContext = false;

            // The relative URI resolves against the base URI's last segment, so the base must end
            // in a slash or its final segment is replaced; the factory supplies "Agent/".
            var endpoint = new EndpointAddress(new Uri(agentBaseUri, "LocalSecurity2.svc"));
            // The certificate is assigned through ClientCredentials after construction rather than
            // through a base constructor argument, which is the workaround the class remarks
            // describe.
            var client = new LocalSecurityClient2(binding, endpoint)
            {
                ClientCredentials = 
                {
                    ClientCertificate = 
                    {
                        Certificate = certificate
                    },
                    ServiceCertificate =
                    {
                        SslCertificateAuthentication = new X509ServiceCertificateAuthentication
                        {
                            CertificateValidationMode = X509CertificateValidationMode.Custom,
                            CustomCertificateValidator = serverCertValidator,
                            RevocationMode = X509RevocationMode.Offline
                        }
                    }
                }
            };
            // The client is returned unopened; the caller opens it and owns its disposal.
            return client;
        }

        /// <summary>Request a password change authority - Raido 2.3.1. </summary>
        /// <param name="agentId">The agent ID.</param>
        /// <param name="userRid">The user rid.</param>
        /// <param name="userPassword">The user current password.</param>
        /// <returns></returns>
        public Guid RequestPasswordChangeAuthority(Guid agentId, int userRid, string userPassword)
        {
            // The password is kept out of the log; only identifiers are written.
            Logger.Verbose($"RequestPasswordChangeAuthority: AgentId {agentId}, UserRid {userRid}");
            return Channel.RequestPasswordChangeAuthority(agentId, userRid, userPassword);
        }

        /// <summary>Request a password change authority for TMS 10.4 and later - Raido 2.3.1. </summary>
        /// <param name="agentId">The agent ID.</param>
        /// <param name="userRid">The user rid.</param>
        /// <param name="userPassword">The user current password.</param>
        /// <param name="encryptionProviderId">The encryption provider that the authority must use.</param>
        /// <returns>The SDS ID.</returns>
        public Guid RequestPasswordChangeAuthority2(Guid agentId, int userRid, string userPassword, Guid encryptionProviderId)
        {
            // Same call as the first overload plus the provider the authority must use; the
            // password is again left out of the log.
            Logger.Verbose($"RequestPasswordChangeAuthority: AgentId {agentId}, UserRid {userRid}, EncryptionProviderId: {encryptionProviderId}.");
            return Channel.RequestPasswordChangeAuthority2(agentId, userRid, userPassword, encryptionProviderId);
        }

        /// <summary>Gets the password.</summary>
        /// <param name="agentId">The agent ID.</param>
        /// <param name="userId">The user ID.</param>
        public string RequestPassword(Guid agentId, Guid userId)
        {
            // Only the identifiers are logged, never the returned password.
            Logger.Verbose($"RequestPassword: AgentId {agentId}, userId {userId}.");
            return Channel.RequestPassword(agentId, userId);
        }
    }
}
