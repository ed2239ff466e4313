/*
 * Declares the agent's store of client items: the applicable policies by id, update methods that
 * each return a result per item id, lookups whose behaviour is chosen by ItemUpdateMode, and
 * per-user client password storage. Update batches are published through ClientItemsUpdated as
 * ClientItemsUpdatedEventArgs.
 */
using System;
using System.Collections.Generic;
using Elderen.Data.Contracts.Agent.ClientItems;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Common.ClientItems
{
    /// <summary>The agent's client items (policies, commands, ...) kept in step with the server.</summary>
    public interface IClientItemManager
    {
        IReadOnlyDictionary<Guid, ClientItem> ApplicablePolicies { get; }

        EventManager<ClientItemsUpdatedEventArgs> ClientItemsUpdated { get; }

        IReadOnlyDictionary<Guid, ClientItemUpdateResult> ProcessApplicablePolicies(IReadOnlyList<ClientItemDigest> clientItemPolicyDigests);

        IReadOnlySet<Guid> RegisterInterest(IEnumerable<Guid> itemIdsOfInterest);

        IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateUnknownClientItems();

        IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateClientItems(Guid categoryId, Guid? subCategoryId);

        /// <summary>
        /// InstalledClientCommandRunner calls this with UpdateMissingOnly and treats a null result
        /// as an unknown command.
        /// </summary>
        ClientItem GetItem(Guid itemId, ItemUpdateMode mode);

        IReadOnlyDictionary<Guid, ClientItem> GetItems(IEnumerable<Guid> itemIds, ItemUpdateMode mode);

        IReadOnlyDictionary<Guid, ClientItem> GetItemsByType(Guid? typeId);

        IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateApplicablePolicies();

        bool SetEncryptedClientPassword(Guid userId, string passwordHash, string encryptedPassword);

        string GetClientPasswordHash(Guid userId);

        string GetEncryptedClientPassword(Guid userId);
    }
}
