/*
 * Fetches a credential for this agent from the management server and returns its user name with
 * the password decrypted locally. The registration client is created for one call and disposed
 * right after, and the agent's id and certificate both come from the resolved agent state.
 */
using System;
using System.ComponentModel.Composition;
using Elderen;
using Elderen.Security.Cryptography;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.ServiceModel;
using Zendedex.Data.Contracts.Agent.Security;

namespace Zendedex.Agent.DirectoryServices
{
    /// <summary>
    /// Credentials from the management server (GetCredential of the agent registration service),
    /// their password decrypted with the agent certificate.
    /// </summary>
    [Export(typeof(IAgentCredentialProvider))]
    public sealed class AgentCredentialProvider : IAgentCredentialProvider
    {
        public CredentialContract2 GetCredential(Guid credentialId)
        {
            var state = ServiceLocation.Resolve<IAgentState>();
            CredentialContract credential;
            // The server is asked for the credential on behalf of this agent's id, so the same
            // credential id can be answered per agent.
            using (var registration = ServiceLocation.Resolve<IAgentRegistrationFactory>().Create())
                credential = registration.GetCredential(credentialId, state.Id);
            // A credential the server does not return gives null to the caller, not an empty
            // contract.
            if (credential == null)
                return null;
            // An empty or absent encrypted password becomes a null Password without calling the
            // decryptor; otherwise the base64 CMS text is decrypted with the agent certificate.
            return new CredentialContract2
            {
                UserName = credential.UserName,
                Password = string.IsNullOrEmpty(credential.PasswordBase64Cms) ? null : RSA.Decrypt(state.AgentCertificates.Certificate, credential.PasswordBase64Cms)
            };
        }
    }
}
