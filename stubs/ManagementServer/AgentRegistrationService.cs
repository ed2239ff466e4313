// Stand-in for the management server, for local runs and tests: Agent/AgentRegistration4.svc.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.Approval;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.ResourceDiscovery;
using Elderen.Data.Contracts.Agent.Services;
using Elderen.Parameters;
using Microsoft.AspNetCore.Http;
using Zendedex.Data.Contracts.Agent.Security;

namespace Zendedex.Stubs.ManagementServer
{
    /// <summary>
    /// Registration, applicable policies, tasks and their status, discoverable resources and
    /// credentials, all from the data folder. Calls about an agent id that never registered fail
    /// with a fault whose message holds "InvalidAgentIdException".
    /// </summary>
    public sealed class AgentRegistrationService : IAgentRegistration2
    {
        private readonly ManagementData _data;
        private readonly IHttpContextAccessor _httpContext;

        public AgentRegistrationService(ManagementData data, IHttpContextAccessor httpContext)
        {
            _data = data;
            _httpContext = httpContext;
        }

        public PlatformRegistration Register(AgentRegistration agentRegistration)
        {
            if (agentRegistration == null || agentRegistration.ResourceId == Guid.Empty)
                throw new FaultException("InvalidAgentIdException: the registration has no agent id.");

            X509Certificate2 clientCertificate = _httpContext.HttpContext?.Connection.ClientCertificate;
            AgentRecord record = _data.Register(agentRegistration, clientCertificate, out bool wasRegistered);
            var result = new PlatformRegistration
            {
                InstanceId = record.InstanceId,
                WasRegistered = wasRegistered,
                ApplicablePolicies = _data.GetPolicyDigests(),
                ServerCertificates = new[] { Convert.ToBase64String(_data.ServerCertificate.RawData) }.ToList(),
                SharedSecretBase64 = record.SharedSecretBase64
            };
            ManagementData.Log("Register: agent {0} (\"{1}\", {2}), client certificate \"{3}\", install code: {4}, was registered: {5}, platform id {6}, {7} policies.",
                agentRegistration.ResourceId, agentRegistration.Name, agentRegistration.DnsName, clientCertificate?.Subject,
                agentRegistration.InstallCode == null ? "no" : "yes", wasRegistered, record.InstanceId, result.ApplicablePolicies.Count);
            return result;
        }

        public ClientItemDigest[] GetApplicablePolicies(Guid agentId)
        {
            RequireAgent(agentId);
            ClientItemDigest[] digests = _data.GetPolicyDigests().ToArray();
            ManagementData.Log("GetApplicablePolicies: agent {0}, {1} policies.", agentId, digests.Length);
            return digests;
        }

        public DiscoverableResources[] GetDiscoverableResources(Guid agentId)
        {
            RequireAgent(agentId);
            DiscoverableResources[] resources = _data.ReadAll<DiscoverableResources>("discoverable-resources").ToArray();
            ManagementData.Log("GetDiscoverableResources: agent {0}, {1} discoverers.", agentId, resources.Length);
            return resources;
        }

        public PendingTaskExecutionInstance[] GetPendingTaskExecutionInstances(Guid agentId)
        {
            RequireAgent(agentId);
            PendingTaskExecutionInstance[] tasks = _data.GetPendingTasks(agentId).ToArray();
            if (tasks.Length > 0)
                ManagementData.Log("GetPendingTaskExecutionInstances: agent {0}, {1} pending: {2}.", agentId, tasks.Length,
                    string.Join(", ", tasks.Select(t => t.InstanceId + " (command " + t.CommandId + ")")));
            return tasks;
        }

        public void NotifyTaskStatus(Guid resourceId, TaskExecutionInstanceStatus[] taskStatuses)
        {
            RequireAgent(resourceId);
            foreach (TaskExecutionInstanceStatus status in taskStatuses ?? Array.Empty<TaskExecutionInstanceStatus>())
            {
                if (status == null)
                    continue;
                _data.AddTaskStatus(resourceId, status);
                ManagementData.Log("NotifyTaskStatus: agent {0}, task {1} (command {2}): {3}{4}", resourceId, status.InstanceId, status.CommandId,
                    status.InstanceState, string.IsNullOrEmpty(status.ExceptionMessage) ? "" : ", error: " + status.ExceptionMessage);
            }
        }

        /// <summary>
        /// credentials/&lt;credentialId&gt;.xml served as written (PasswordBase64Cms already encrypted
        /// to the agent's certificate), or with credentials/&lt;credentialId&gt;.password (clear text)
        /// encrypted to it when the file has no PasswordBase64Cms.
        /// </summary>
        public CredentialContract GetCredential(Guid credentialId, Guid agentId)
        {
            RequireAgent(agentId);
            CredentialContract credential = _data.ReadById<CredentialContract>("credentials", credentialId);
            if (credential != null && string.IsNullOrEmpty(credential.PasswordBase64Cms))
                credential.PasswordBase64Cms = LocalSecurityService.EncryptForAgent(_data, agentId, System.IO.Path.Combine("credentials", credentialId + ".password"));
            ManagementData.Log("GetCredential: agent {0}, credential {1}: {2}.", agentId, credentialId, credential == null ? "none" : credential.UserName);
            return credential;
        }

        /// <summary>
        /// The resource in resources/ with that type, key type and key values, or a new one kept there
        /// when createResource is set and none matches. The stand-in knows no type hierarchy:
        /// matchDerivedTypes is ignored and only the given type matches.
        /// </summary>
        public Guid? ResolveResource(Guid agentId, Guid resourceTypeId, Guid resourceTypeKeyId, string[] keyValues, bool matchDerivedTypes,
            bool createResource, string newResourceName, string newResourceDescription)
        {
            RequireAgent(agentId);
            Guid? resourceId = _data.ResolveResource(resourceTypeId, resourceTypeKeyId, keyValues ?? Array.Empty<string>(), createResource, newResourceName, newResourceDescription);
            ManagementData.Log("ResolveResource: agent {0}, type {1}, key {2} \"{3}\", create: {4}: {5}.", agentId, resourceTypeId, resourceTypeKeyId,
                string.Join("\", \"", keyValues ?? Array.Empty<string>()), createResource, resourceId?.ToString() ?? "none");
            return resourceId;
        }

        public ApprovalRequest RequestApproval(Guid agentId, string userSid, Guid approvalTypeId, MetadataValueCollection metadata) =>
            throw NotSupported(nameof(RequestApproval));

        public ApprovalRequest[] GetApprovalRequests(Guid agentId, string userSid, Guid[] approvalRequestIds) =>
            throw NotSupported(nameof(GetApprovalRequests));

        public ApprovalRequest GetExistingApproval(Guid agentId, string userSid, Guid approvalTypeId, MetadataValueCollection metadata) =>
            throw NotSupported(nameof(GetExistingApproval));

        public void ConsumeApproval(Guid approvalRequestId, Guid agentId, string userSid, DateTimeOffset eventTime, MetadataValueCollection metadata) =>
            throw NotSupported(nameof(ConsumeApproval));

        public void Dispose()
        {
        }

        private void RequireAgent(Guid agentId)
        {
            if (_data.GetAgent(agentId) == null)
            {
                ManagementData.Log("Refused a call for agent {0}: not registered.", agentId);
                throw new FaultException($"InvalidAgentIdException: the agent {agentId} is not registered.");
            }
        }

        private static FaultException NotSupported(string operation)
        {
            ManagementData.Log("{0}: not supported by the stand-in.", operation);
            return new FaultException($"{operation} is not supported by the stand-in.");
        }
    }
}
