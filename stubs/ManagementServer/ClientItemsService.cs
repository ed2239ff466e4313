// Stand-in for the management server, for local runs and tests: Agent/ClientItems2.svc.
using System;
using System.Linq;
using System.ServiceModel;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.Services;

namespace Zendedex.Stubs.ManagementServer
{
    /// <summary>
    /// Client item digests and signed items from policies/ and items/ of the data folder. The
    /// category is the item type, the sub category the sub type; every digest is returned whatever
    /// lastModified says (the agent compares hashes).
    /// </summary>
    public sealed class ClientItemsService : IClientItems2
    {
        private readonly ManagementData _data;

        public ClientItemsService(ManagementData data)
        {
            _data = data;
        }

        public ClientItemDigest[] GetClientItemDigestsByCategory(Guid agentId, Guid categoryId, DateTimeOffset? lastModified)
        {
            RequireAgent(agentId);
            ClientItemDigest[] digests = _data.GetDigests(categoryId, null).ToArray();
            ManagementData.Log("GetClientItemDigestsByCategory: agent {0}, category {1}, last modified {2}: {3} digests.", agentId, categoryId, lastModified, digests.Length);
            return digests;
        }

        public ClientItemDigest[] GetClientItemDigestsBySubCategory(Guid agentId, Guid categoryId, Guid subCategoryId, DateTimeOffset? lastModified)
        {
            RequireAgent(agentId);
            ClientItemDigest[] digests = _data.GetDigests(categoryId, subCategoryId).ToArray();
            ManagementData.Log("GetClientItemDigestsBySubCategory: agent {0}, category {1}/{2}, last modified {3}: {4} digests.", agentId, categoryId, subCategoryId, lastModified, digests.Length);
            return digests;
        }

        public ClientItem[] GetClientItems(Guid agentId, Guid[] clientItemIds)
        {
            RequireAgent(agentId);
            ClientItem[] items = _data.GetItems(clientItemIds).ToArray();
            ManagementData.Log("GetClientItems: agent {0}, asked {1}, served {2}: {3}", agentId, clientItemIds?.Length ?? 0, items.Length, string.Join(", ", items.Select(i => i.ItemId)));
            return items;
        }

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
    }
}
