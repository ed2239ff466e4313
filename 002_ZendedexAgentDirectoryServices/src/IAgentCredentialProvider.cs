/*
 * Maps a credential id to its contract; callers treat null as not found.
 */
using Zendedex.Data.Contracts.Agent.Security;

namespace Zendedex.Agent.DirectoryServices
{
    public interface IAgentCredentialProvider
    {
        CredentialContract2 GetCredential(System.Guid credentialId);
    }
}
