// Stand-in for the management server, for local runs and tests: Agent/LocalSecurity2.svc, and the
// passwords it and GetCredential hand out, encrypted to the asking agent's certificate.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Elderen.Data.Contracts.Agent.LocalSecurity.Services;
using Elderen.Extensions;
using RSA = Elderen.Security.Cryptography.RSA;

namespace Zendedex.Stubs.ManagementServer
{
    /// <summary>
    /// Provisioned users' passwords from user-passwords/&lt;userItemId&gt;.password (clear text),
    /// and password change authorities (a new change id each); every call is kept in
    /// local-security/&lt;agentId&gt;.xml. Calls about an agent id that never registered fail with a
    /// fault whose message holds "InvalidAgentIdException".
    /// </summary>
    public sealed class LocalSecurityService : ILocalSecurity
    {
        private static readonly object _lock = new object();
        private readonly ManagementData _data;

        public LocalSecurityService(ManagementData data)
        {
            _data = data;
        }

        public string RequestPassword(Guid agentId, Guid userId)
        {
            string password = EncryptForAgent(_data, agentId, Path.Combine("user-passwords", userId + ".password"));
            Keep(agentId, new LocalSecurityRequest { Operation = nameof(RequestPassword), UserId = userId });
            ManagementData.Log("RequestPassword: agent {0}, user {1}: {2}.", agentId, userId, password == null ? "none" : "sent");
            if (password == null)
                throw new FaultException($"No password is kept for the user {userId}.");
            return password;
        }

        public Guid RequestPasswordChangeAuthority(Guid agentId, int userRid, string userPassword) =>
            RequestPasswordChangeAuthority2(agentId, userRid, userPassword, Guid.Empty);

        public Guid RequestPasswordChangeAuthority2(Guid agentId, int userRid, string userPassword, Guid encryptionProviderId)
        {
            RequireAgent(_data, agentId);
            var changeId = Guid.NewGuid();
            Keep(agentId, new LocalSecurityRequest
            {
                Operation = nameof(RequestPasswordChangeAuthority2),
                UserRid = userRid,
                UserPassword = userPassword,
                EncryptionProviderId = encryptionProviderId,
                ChangeId = changeId
            });
            ManagementData.Log("RequestPasswordChangeAuthority2: agent {0}, user rid {1}: change {2}.", agentId, userRid, changeId);
            return changeId;
        }

        /// <summary>
        /// The clear-text file (relative to the data folder) encrypted to the certificate the agent
        /// registered with (base64 CMS); null when there is no such file.
        /// </summary>
        public static string EncryptForAgent(ManagementData data, Guid agentId, string relativePath)
        {
            AgentRecord agent = RequireAgent(data, agentId);
            string path = Path.Combine(data.Directory, relativePath);
            if (!File.Exists(path))
                return null;
            if (agent.ClientCertificateBase64 == null)
                throw new FaultException($"The agent {agentId} registered without a certificate.");

            using (X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(agent.ClientCertificateBase64)))
            {
                return RSA.Encrypt(certificate, File.ReadAllText(path).TrimEnd('\r', '\n').ToSecureString());
            }
        }

        private static AgentRecord RequireAgent(ManagementData data, Guid agentId)
        {
            AgentRecord agent = data.GetAgent(agentId);
            if (agent == null)
            {
                ManagementData.Log("Refused a call for agent {0}: not registered.", agentId);
                throw new FaultException($"InvalidAgentIdException: the agent {agentId} is not registered.");
            }
            return agent;
        }

        private void Keep(Guid agentId, LocalSecurityRequest request)
        {
            request.Received = DateTimeOffset.Now;
            string path = Path.Combine(_data.Directory, "local-security", agentId + ".xml");
            lock (_lock)
            {
                List<LocalSecurityRequest> requests = File.Exists(path) ? ManagementData.ReadFile<List<LocalSecurityRequest>>(path) : new List<LocalSecurityRequest>();
                requests.Add(request);
                ManagementData.WriteFile(path, requests);
            }
        }
    }

    /// <summary>One call to LocalSecurity2.svc: local-security/&lt;agentId&gt;.xml holds a list of these.</summary>
    [DataContract(Namespace = ManagementData.RecordNamespace)]
    public sealed class LocalSecurityRequest
    {
        [DataMember(Order = 0)]
        public DateTimeOffset Received { get; set; }

        [DataMember(Order = 1)]
        public string Operation { get; set; }

        [DataMember(Order = 2)]
        public Guid? UserId { get; set; }

        [DataMember(Order = 3)]
        public int? UserRid { get; set; }

        /// <summary>As sent: encrypted for the server (web encryption).</summary>
        [DataMember(Order = 4)]
        public string UserPassword { get; set; }

        [DataMember(Order = 5)]
        public Guid? EncryptionProviderId { get; set; }

        [DataMember(Order = 6)]
        public Guid? ChangeId { get; set; }
    }
}
