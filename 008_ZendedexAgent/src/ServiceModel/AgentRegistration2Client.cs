/*
 * Builds and wraps a WCF client for the agent registration service. CreateClient sets up a
 * transport-secured WSHttpBinding that uses a certificate as the client credential, points it at
 * AgentRegistration4.svc under the given base URI, and installs the caller's validator for the
 * server's TLS certificate. Each instance method logs its call at verbose level and forwards the
 * same arguments to the Channel proxy, returning whatever the service returns. The public
 * constructor leaves the client certificate and server validation unset, so CreateClient is the
 * path that yields a client able to authenticate.
 */
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.ResourceDiscovery;
using Elderen.Data.Contracts.Agent.Services;
using Elderen.Diagnostics;
using Elderen.Parameters;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Security;
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;
using Elderen.Data.Contracts.Agent.Approval;
using Zendedex.Data.Contracts.Agent.Security;

namespace Zendedex.Agent.ServiceModel
{
    public partial class AgentRegistration2Client : ClientBase<IAgentRegistration2>, IAgentRegistration2
    {
        public static AgentRegistration2Client CreateClient(Uri agentBaseUri, X509Certificate2 certificate, X509CertificateValidator serverCertValidator, long maxReceivedMessageSize)
        {
            var wsBasicHttpBinding = new WSHttpBinding(SecurityMode.Transport);
            wsBasicHttpBinding.Name = "AR_BasicHttpBinding";
            // With cookies off, requests made through this client carry no cookies set by earlier
            // responses.
            wsBasicHttpBinding.AllowCookies = false;
            wsBasicHttpBinding.MaxReceivedMessageSize = maxReceivedMessageSize;

            wsBasicHttpBinding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
            // In Transport mode this is the setting that takes effect. The agent proves its
            // identity by presenting the certificate assigned below during the TLS handshake.
            wsBasicHttpBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Certificate;
            // Message security is not available on .NET, so the agent certificate is the TLS
            // client certificate; the message settings are kept but not used by Transport mode.
            wsBasicHttpBinding.Security.Message.EstablishSecurityContext = false;
            var address = new EndpointAddress(new Uri(agentBaseUri, "AgentRegistration4.svc"));//Can't use WCF routing with mutual cert authentication since certificates only work for agent addressed URLs
            var client = new AgentRegistration2Client(wsBasicHttpBinding, address);
            client.ClientCredentials.ClientCertificate.Certificate = certificate;
            // Custom mode gives serverCertValidator the whole decision on the server's TLS
            // certificate, so its rules decide which servers the client accepts, not the machine's
            // default chain check.
            client.ClientCredentials.ServiceCertificate.SslCertificateAuthentication =
                new X509ServiceCertificateAuthentication
                {
                    CertificateValidationMode = X509CertificateValidationMode.Custom,
                    CustomCertificateValidator = serverCertValidator,
                    RevocationMode = X509RevocationMode.Offline
                };
            return client;
        }

        /// <summary>
        /// Passes the binding and address to ClientBase unchanged and sets no credentials.
        /// </summary>
        public AgentRegistration2Client(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress) { }
        public ClientItemDigest[] GetApplicablePolicies(Guid agentId)
        {
            Logger.Verbose("AgentRegistration2Client.GetClientItems: {0}", agentId);
            return Channel.GetApplicablePolicies(agentId);
        }
        /// <summary>
        /// A null approvalRequestIds logs as an empty value because of the null-conditional Length;
        /// the array itself is sent as given.
        /// </summary>
        public Elderen.Data.Contracts.Agent.Approval.ApprovalRequest[] GetApprovalRequests(Guid agentId, string userSid, Guid[] approvalRequestIds)
        {
            Logger.Verbose("AgentRegistration2Client.GetApprovalRequests: {0}, {1}, {2}", agentId, userSid, approvalRequestIds?.Length);
            return Channel.GetApprovalRequests(agentId, userSid, approvalRequestIds);
        }
        public DiscoverableResources[] GetDiscoverableResources(Guid agentId)
        {
            Logger.Verbose("AgentRegistration2Client.GetDiscoverableResources: {0}", agentId);
            return Channel.GetDiscoverableResources(agentId);
        }
        public Elderen.Data.Contracts.Agent.Approval.ApprovalRequest GetExistingApproval(Guid agentId, string userSid, Guid approvalTypeId, MetadataValueCollection metadata)
        {
            Logger.Verbose("AgentRegistration2Client.GetExistingApproval: {0}, {1}, {2}, {3}", agentId, userSid, approvalTypeId, metadata?.Count);
            return Channel.GetExistingApproval(agentId, userSid, approvalTypeId, metadata);
        }
        public PendingTaskExecutionInstance[] GetPendingTaskExecutionInstances(Guid agentId)
        {
            Logger.Verbose("AgentRegistration2Client.GetPendingTaskExecutionInstances: {0}", agentId);
            return Channel.GetPendingTaskExecutionInstances(agentId);
        }
        public void NotifyTaskStatus(Guid resourceId, TaskExecutionInstanceStatus[] taskStatuses)
        {
            Logger.Verbose("AgentRegistration2Client.NotifyTaskStatus: {0}", taskStatuses?.Length);
            Channel.NotifyTaskStatus(resourceId, taskStatuses);
        }
        public PlatformRegistration Register(AgentRegistration agentRegistration)
        {
            Logger.Verbose("AgentRegistration2Client.Register");
            return Channel.Register(agentRegistration);
        }
        public Elderen.Data.Contracts.Agent.Approval.ApprovalRequest RequestApproval(Guid agentId, 
            string userSid, Guid approvalTypeId, MetadataValueCollection metadata)
        {
            Logger.Verbose("AgentRegistration2Client.RequestApproval: {0}, {1}, {2}, {3}", 
                agentId, userSid, approvalTypeId, metadata?.Count);
            return Channel.RequestApproval(agentId, userSid, approvalTypeId, metadata);
        }
        /// <summary>
        /// This is the only forwarding method here with no log line, so credential lookups leave no
        /// verbose trace.
        /// </summary>
        public CredentialContract GetCredential(Guid credentialId, Guid agentId)
        {
            return Channel.GetCredential(credentialId, agentId);
        }
        /// <summary>
        /// Only the IDs and createResource are logged; keyValues, matchDerivedTypes and the new
        /// name and description go to the service unlogged.
        /// </summary>
        public Guid? ResolveResource(Guid agentId, Guid resourceTypeId, Guid resourceTypeKeyId, string[] keyValues, bool matchDerivedTypes,
            bool createResource, string newResourceName, string newResourceDescription)
        {
            Logger.Verbose("AgentRegistration2Client.ResolveResource: {0}, {1}, {2}, {3}", agentId, resourceTypeId, resourceTypeKeyId, createResource);
            return Channel.ResolveResource(agentId, resourceTypeId, resourceTypeKeyId, keyValues, matchDerivedTypes, createResource, newResourceName, newResourceDescription);
        }
        /// <summary>
        /// Interpolation writes metadata through its ToString, whereas the other approval calls log
        /// only its Count.
        /// </summary>
        public void ConsumeApproval(Guid approvalRequestId, Guid agentId, string userSid, DateTimeOffset eventTime, MetadataValueCollection metadata)
        {
            Logger.Verbose($"AgentRegistration2Client.ConsumeApproval: {approvalRequestId}, {agentId}, {userSid}, {eventTime}, {metadata}");
            Channel.ConsumeApproval(approvalRequestId, agentId, userSid, eventTime, metadata);
        }
    }
}
