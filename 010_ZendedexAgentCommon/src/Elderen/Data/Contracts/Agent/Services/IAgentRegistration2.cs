/*
 * Declares the WCF operations an agent calls on the registration service: registering, fetching
 * its policies, discoverable resources and pending tasks, reporting task status, fetching
 * credentials, resolving resources and handling approval requests. Most calls carry the agent id,
 * which is the platform id the server returns in PlatformRegistration.InstanceId.
 */
using System;
using System.ServiceModel;
using Elderen.Data.Contracts.Agent.Approval;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.ResourceDiscovery;
using Elderen.Parameters;
using Zendedex.Data.Contracts.Agent.Security;

namespace Elderen.Data.Contracts.Agent.Services
{
    /// <summary>
    /// The server's agent registration service (Agent/AgentRegistration4.svc). IDisposable so a
    /// client can be used in a using block; Dispose is no operation.
    /// </summary>
    [ServiceContract(Namespace = DataContractNamespaces.Agent)]
    public interface IAgentRegistration2 : IDisposable
    {
        [OperationContract]
        PlatformRegistration Register(AgentRegistration agentRegistration);

        [OperationContract]
        ClientItemDigest[] GetApplicablePolicies(Guid agentId);

        [OperationContract]
        DiscoverableResources[] GetDiscoverableResources(Guid agentId);

        [OperationContract]
        PendingTaskExecutionInstance[] GetPendingTaskExecutionInstances(Guid agentId);

        /// <summary>
        /// Statuses for several task instances travel in one call, and the first argument is a
        /// resource id rather than the agent id.
        /// </summary>
        [OperationContract]
        void NotifyTaskStatus(Guid resourceId, TaskExecutionInstanceStatus[] taskStatuses);

        [OperationContract]
        CredentialContract GetCredential(Guid credentialId, Guid agentId);

        /// <summary>
        /// The result is nullable, so a caller must handle a null instead of assuming a resource id
        /// came back.
        /// </summary>
        [OperationContract]
        Guid? ResolveResource(Guid agentId, Guid resourceTypeId, Guid resourceTypeKeyId, string[] keyValues, bool matchDerivedTypes,
            bool createResource, string newResourceName, string newResourceDescription);

        /// <summary>
        /// The approval calls identify the user by a SID string, not by account name or relative
        /// id.
        /// </summary>
        [OperationContract]
        ApprovalRequest RequestApproval(Guid agentId, string userSid, Guid approvalTypeId, MetadataValueCollection metadata);

        [OperationContract]
        ApprovalRequest[] GetApprovalRequests(Guid agentId, string userSid, Guid[] approvalRequestIds);

        [OperationContract]
        ApprovalRequest GetExistingApproval(Guid agentId, string userSid, Guid approvalTypeId, MetadataValueCollection metadata);

        /// <summary>
        /// Returns nothing, so a caller learns of a failure only through a service fault.
        /// </summary>
        [OperationContract]
        void ConsumeApproval(Guid approvalRequestId, Guid agentId, string userSid, DateTimeOffset eventTime, MetadataValueCollection metadata);
    }
}
