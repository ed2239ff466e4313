using System;
using System.ServiceModel;

namespace Elderen.Data.Contracts.Agent.LocalSecurity.Services
{
    /// <summary>
    /// The server's local security service (Agent/LocalSecurity2.svc).
    /// </summary>
    [ServiceContract(Namespace = DataContractNamespaces.Agent)]
    public interface ILocalSecurity
    {
        /// <summary>Asks leave to set a user's password; returns the change id.</summary>
        [OperationContract]
        Guid RequestPasswordChangeAuthority(Guid agentId, int userRid, string userPassword);

        /// <summary>As RequestPasswordChangeAuthority, with the encryption provider of userPassword.</summary>
        [OperationContract]
        Guid RequestPasswordChangeAuthority2(Guid agentId, int userRid, string userPassword, Guid encryptionProviderId);

        /// <summary>A provisioned user's password, encrypted to the agent certificate (base64).</summary>
        [OperationContract]
        string RequestPassword(Guid agentId, Guid userId);
    }
}
