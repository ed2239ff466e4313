using System;
using System.ServiceModel;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.Services
{
    /// <summary>
    /// The older client item service (Agent/ClientItems.svc), which knows the agent by its
    /// transport certificate.
    /// </summary>
    [ServiceContract(Namespace = DataContractNamespaces.Agent)]
    public interface IClientItems : IDisposable
    {
        [OperationContract]
        ClientItemDigest[] GetClientItemDigestsByCategory(Guid categoryId);

        [OperationContract]
        ClientItemDigest[] GetClientItemDigestsBySubCategory(Guid categoryId, Guid subCategoryId);

        [OperationContract]
        ClientItem[] GetClientItems(Guid[] clientItemIds);
    }
}
