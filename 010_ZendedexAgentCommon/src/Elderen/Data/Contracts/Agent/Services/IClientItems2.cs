using System;
using System.ServiceModel;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.Services
{
    /// <summary>
    /// The server's client item service (Agent/ClientItems2.svc). IDisposable so a client can be
    /// used in a using block.
    /// </summary>
    [ServiceContract(Namespace = DataContractNamespaces.Agent)]
    public interface IClientItems2 : IDisposable
    {
        /// <summary>Guid.Empty as categoryId means every category; lastModified may be null.</summary>
        [OperationContract]
        ClientItemDigest[] GetClientItemDigestsByCategory(Guid agentId, Guid categoryId, DateTimeOffset? lastModified);

        [OperationContract]
        ClientItemDigest[] GetClientItemDigestsBySubCategory(Guid agentId, Guid categoryId, Guid subCategoryId, DateTimeOffset? lastModified);

        [OperationContract]
        ClientItem[] GetClientItems(Guid agentId, Guid[] clientItemIds);
    }
}
