/*
 * Wraps a WCF client for the client items service and configures it like the registration client:
 * transport security with the agent certificate as the TLS client certificate, no cookies, a
 * message size limit chosen by the caller, and a custom server certificate validator. The endpoint
 * is ClientItems2.svc under the given base URI, which must end with a slash to keep its last
 * segment. Each query logs at verbose level and forwards its arguments unchanged to the Channel
 * proxy.
 */
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.Services;
using Elderen.Diagnostics;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;

namespace Zendedex.Agent.ServiceModel
{
    public sealed class ClientItems2Client : ClientBase<IClientItems2>, IClientItems2
    {
        /// <summary>
        /// Custom validation means serverCertValidator alone decides whether the server's TLS
        /// certificate is accepted.
        /// </summary>
        public static ClientItems2Client CreateClient(Uri agentBaseUri, Guid agentId, X509Certificate2 certificate, X509CertificateValidator serverCertValidator, long maxReceivedMessageSize)
        {
            var wsBasicHttpBinding = new WSHttpBinding(SecurityMode.Transport);
            wsBasicHttpBinding.Name = "CIC_BasicHttpBinding";
            wsBasicHttpBinding.AllowCookies = false;
            wsBasicHttpBinding.MaxReceivedMessageSize = maxReceivedMessageSize;

            wsBasicHttpBinding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
            wsBasicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            // EstablishSecurityContext concerns message security only. In Transport mode the
            // certificate exchange happens in TLS, so this setting has no effect on the call.
            wsBasicHttpBinding.Security.Message.EstablishSecurityContext = false;
            var address = new EndpointAddress(new Uri(agentBaseUri, "ClientItems2.svc"));//Can't use WCF routing with mutual cert authentication since certificates only work for agent addressed URLs
            var client = new ClientItems2Client(wsBasicHttpBinding, address, agentId);
            client.ClientCredentials.ClientCertificate.Certificate = certificate;
            client.ClientCredentials.ServiceCertificate.SslCertificateAuthentication =
                new X509ServiceCertificateAuthentication
                {
                    CertificateValidationMode = X509CertificateValidationMode.Custom,
                    CustomCertificateValidator = serverCertValidator,
                    RevocationMode = X509RevocationMode.Offline
                };
            return client;
        }

        private Guid _agentId;

        public ClientItems2Client(Binding binding, EndpointAddress remoteAddress, Guid agentId) : base(binding, remoteAddress)
        {
            _agentId = agentId;
        }


        /// <summary>
        /// lastModified defaults to null and is passed through as is; only categoryId is logged,
        /// not the agent ID or the date.
        /// </summary>
        public ClientItemDigest[] GetClientItemDigestsByCategory(Guid agentId, Guid categoryId, DateTimeOffset? lastModified = null)
        {
            Logger.Verbose("ClientItemsClient.GetClientItemDigestsByCategory: {0}", categoryId);
            return Channel.GetClientItemDigestsByCategory(agentId, categoryId, lastModified);
        }
        public ClientItemDigest[] GetClientItemDigestsBySubCategory(Guid agentId, Guid categoryId, Guid subCategoryId, DateTimeOffset? lastModified = null)
        {
            Logger.Verbose("ClientItemsClient.GetClientItemDigestsBySubCategory: {0}, {1}", categoryId, subCategoryId);
            return Channel.GetClientItemDigestsBySubCategory(agentId, categoryId, subCategoryId, lastModified);
        }
        /// <summary>
        /// A null clientItemIds logs as an empty value through the null-conditional Length and is
        /// still sent unchanged.
        /// </summary>
        public ClientItem[] GetClientItems(Guid agentId, Guid[] clientItemIds)
        {
            Logger.Verbose("ClientItemsClient.GetClientItems: {0}", clientItemIds?.Length);
            return Channel.GetClientItems(agentId, clientItemIds);
        }
    }
}
