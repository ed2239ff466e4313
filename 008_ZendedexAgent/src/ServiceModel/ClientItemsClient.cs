/*
 * WCF proxy for the IClientItems service that logs each call at verbose level and forwards it
 * unchanged over the channel. CreateClient builds the proxy with a transport-secured
 * WSHttpBinding, presents a client certificate, and checks the server's TLS certificate with a
 * caller-supplied validator. The endpoint is ClientItems.svc under the agent base URI.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Security;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Selectors;
using System.ServiceModel.Channels;

using Elderen.Diagnostics;
using Elderen.Data.Contracts.Agent.Services;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Agent.ServiceModel
{
    public sealed class ClientItemsClient : ClientBase<IClientItems>, IClientItems
    {
        public ClientItemsClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }

        public static ClientItemsClient CreateClient(Uri agentBaseUri, X509Certificate2 certificate, X509CertificateValidator serverCertValidator, long maxReceivedMessageSize)
        {
            // MaxReceivedMessageSize caps each reply, so digest or item arrays larger than it fail
            // on receipt; cookies are turned off.
            var binding = new WSHttpBinding(SecurityMode.Transport) {Name = "CIC_BasicHttpBinding", AllowCookies = false, MaxReceivedMessageSize = maxReceivedMessageSize};
            binding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            binding.Security.Message.EstablishSecurityContext = false;

            // Relative resolution keeps the base path only up to its last slash, so a base ending
            // in Agent/ yields Agent/ClientItems.svc, while a base ending in Agent would yield
            // ClientItems.svc in its parent.
            var proxy = new ClientItemsClient(binding, new EndpointAddress(new Uri(agentBaseUri, "ClientItems.svc")));
            proxy.ClientCredentials.ClientCertificate.Certificate = certificate;
            // Custom mode means the server certificate is judged only by the validator passed in,
            // and revocation is checked offline against locally cached data.
            proxy.ClientCredentials.ServiceCertificate.SslCertificateAuthentication = new X509ServiceCertificateAuthentication { CertificateValidationMode = X509CertificateValidationMode.Custom, CustomCertificateValidator = serverCertValidator, RevocationMode = X509RevocationMode.Offline };

            return proxy;
        }

        /// <summary>
        /// Gets client item digest contracts for the specified category.
        /// </summary>
        public ClientItemDigest[] GetClientItemDigestsByCategory(Guid categoryId)
        {
            Logger.Verbose("ClientItemsClient.GetClientItemDigestsByCategory: {0}", categoryId);
            return Channel.GetClientItemDigestsByCategory(categoryId);
        }

        /// <summary>
        /// Gets client item digest contracts for the specified category and subcategory.
        /// </summary>
        public ClientItemDigest[] GetClientItemDigestsBySubCategory(Guid categoryId, Guid subCategoryId)
        {
            Logger.Verbose("ClientItemsClient.GetClientItemDigestsBySubCategory: {0}, {1}", categoryId, subCategoryId);
            return Channel.GetClientItemDigestsBySubCategory(categoryId, subCategoryId);
        }
        /// <summary>
        /// Gets client item contracts by their ids
        /// </summary>
        public ClientItem[] GetClientItems(Guid[] clientItemIds)
        {
            // Only the id count is logged, and the null-conditional stops a null array from
            // throwing here; the null is still passed on to the service.
            Logger.Verbose("ClientItemsClient.GetClientItems: {0}", clientItemIds?.Length);
            return Channel.GetClientItems(clientItemIds);
        }
    }
}
