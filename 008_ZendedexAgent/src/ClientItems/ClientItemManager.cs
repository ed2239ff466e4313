/*
 * Keeps a local client-item database in step with the server and serves items from it. Full and
 * category refreshes fetch digests and compare each digest hash with the stored client hash in
 * ProcessClientItemDigests, which deletes or marks items. New or changed ids are then fetched
 * through the private UpdateClientItems, which validates each item and writes it via
 * ProcessUpdatedItemFromServer. Policy refreshes follow the same path with adding and removing
 * allowed, then set each stored policy's Enabled flag from the digest list. Static locks, shared
 * by all instances, serialize the refresh paths that take them, and subscribers hear of changes
 * through ClientItemsUpdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Elderen;
using Elderen.Core.Collections.Generic;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.Constants;
using Elderen.Data.Contracts.Agent.Services;
using Elderen.Diagnostics;
using Elderen.Extensions;

using Zendedex.Agent.Common;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Database;
using Zendedex.Agent.Common.Database.Model;
using Zendedex.Agent.Common.Exceptions;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.ServiceModel;

using ClientItem = Elderen.Data.Contracts.Agent.ClientItems.ClientItem;

namespace Zendedex.Agent.ClientItems
{
    using Database = Zendedex.Agent.Common.Database;

    [Export(typeof(IClientItemManager))]
    public sealed class ClientItemManager : IClientItemManager
    {
        /// <summary>
        /// Only stored policy items whose Enabled flag is set, which ProcessApplicablePolicies
        /// decides on each policy pass; the database is read again on every access.
        /// </summary>
        public IReadOnlyDictionary<Guid, ClientItem> ApplicablePolicies =>
            GetItemsByType(ClientItemTypes.AgentPolicyId, true);

        public EventManager<ClientItemsUpdatedEventArgs> ClientItemsUpdated => _updatedEvent;

        /// <summary>
        /// A dependency passed as null is resolved from ServiceLocation instead, so the class can
        /// be built with or without injection.
        /// </summary>
        public ClientItemManager(
            IClientItemDatabaseFactory factory,
            IClientItemsFactory clientItemsFactory,
            IAgentRegistrationFactory agentRegistrationFactory,
            IEnumerable<IClientItemValidator> itemValidators)
        {
            _clientItemDatabaseFactory = factory ?? ServiceLocation.Resolve<IClientItemDatabaseFactory>();
            _clientItemsFactory = clientItemsFactory ?? ServiceLocation.Resolve<IClientItemsFactory>();
            _agentRegistrationFactory = agentRegistrationFactory ?? ServiceLocation.Resolve<IAgentRegistrationFactory>();
            _itemValidators = itemValidators ?? ServiceLocation.ResolveAll<IClientItemValidator>();

            // Exceptions from a subscriber are passed to this callback, which logs them with the
            // handler's type name.
            _updatedEvent = new EventManagerImpl<ClientItemsUpdatedEventArgs>(null,
                (handler, ex) => Logger.Exception(ex, "Error invoking notify handler \"{0}\".", handler.GetType().FullName));
        }

        public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateApplicablePolicies()
        {
            // A null PlatformId stops the pass with NotRegisteredException before any server call
            // is made.
            if (null == AgentState.PlatformId)
                throw new NotRegisteredException();
            
            IAgentRegistration2 proxy = _agentRegistrationFactory.Create(); 

            Logger.Info("Updating applicable policies.");

            // The digest request is keyed by the agent's Id, not its PlatformId.
            ClientItemDigest[] policyDigests = proxy.GetApplicablePolicies(AgentState.Id);

            return ProcessApplicablePolicies(policyDigests);
        }

        public IReadOnlyDictionary<Guid, ClientItemUpdateResult> ProcessApplicablePolicies(IReadOnlyList<ClientItemDigest> clientItemPolicyDigests)
        {
            IReadOnlyDictionary<Guid, ClientItemUpdateResult> retVal;

            // Both database reads and the digest processing run under the static policy lock, so
            // two policy passes cannot interleave their deletes, fetches and Enabled writes.
            lock (_lockApplicablePoliciesUpdate)
            {
                IReadOnlyDictionary<Guid, Database.Model.ClientItem> existingItems;
                using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
                {
                    existingItems = db.GetItems(ClientItemTypes.AgentPolicyId);
                }

                // With allowAddAndRemove true, stored policies absent from the digests are
                // deleted, and policies new to the agent are fetched and added.
                retVal = ProcessClientItemDigests(clientItemPolicyDigests.ToDictionarySafe(nd => nd.ItemId), 
                    existingItems, true);

                using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
                {
                    // Read again in a fresh database context because the pass above may have
                    // deleted, added or updated rows.
                    existingItems = db.GetItems(ClientItemTypes.AgentPolicyId);

                    foreach (KeyValuePair<Guid, Database.Model.ClientItem> ci in existingItems)
                    {
                        // Enabled is true exactly when the item's id appears in the digest list;
                        // the lookup scans all digests for each stored item, so the cost is stored
                        // items times digests.
                        ci.Value.Enabled = clientItemPolicyDigests.Any(c => (c.ItemId == ci.Value.Id));
                    }

                    // The first count is stored policies after the pass and the second is digests
                    // received, so the two can differ.
                    Logger.Info($"Saved policy enabled state for {existingItems.Count} of {clientItemPolicyDigests.Count} policies");

                    db.SaveChanges();
                }
            }

            return retVal;
        }

        public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateUnknownClientItems()
        {
            IReadOnlyDictionary<Guid, ClientItemUpdateResult> results;
            lock(_lockUnknownItemsUpdate)
            {
                List<ClientItemUnknown> unknownItems;
                using(var db = _clientItemDatabaseFactory.Create())
                {
                    unknownItems = db.GetItemsUnknown().ToList();
                }

                // Only ids already recorded as unknown are sent. allowAdd is false and
                // allowAddFromUnknown is true, so a valid server item with an unknown record
                // becomes a full stored row, and an id the server omits or that fails validation
                // has its unknown record deleted.
                results = UpdateClientItems(unknownItems.Select(nu => nu.Id), false, allowAddFromUnknown: true);
            }

            // Fires after the lock is released, even when the result set is empty.
            _updatedEvent.Invoke(new ClientItemsUpdatedEventArgs(results));

            return results;
        }

        public IReadOnlySet<Guid> RegisterInterest(IEnumerable<Guid> itemIdsOfInterest)
        {
            HashSet<Guid> retVal = new HashSet<Guid>();

            IDictionary<Guid, Database.Model.ClientItem> existing;
            using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
            {
                // The returned rows supply the ids and hashes used below, and SaveChanges persists
                // whatever RegisterInterest recorded.
                existing = db.RegisterInterest(itemIdsOfInterest)
                    .ToDictionarySafe(ne => ne.Id);

                db.SaveChanges();
            }

            //Get unregistered ones
            itemIdsOfInterest.Where(ii => !existing.ContainsKey(ii))
                .ForEach(ii => retVal.Add(ii));

            //Get those that have a different hash
            existing.Values.Where(ne => 0 != string.Compare(ne.ServerHash, ne.ClientHash, StringComparison.Ordinal))
                .ForEach(ne => retVal.Add(ne.Id));

            // The set holds ids that need a fetch. For ids A, B and C, where A is stored with
            // equal hashes, B is stored with ServerHash differing from ClientHash, and C is not
            // stored, the result is {B, C}. itemIdsOfInterest is enumerated more than once.
            return retVal.AsReadOnly();
        }

        public ClientItem GetItem(Guid itemId, ItemUpdateMode mode)
        {
            IReadOnlyDictionary<Guid, ClientItem> results = GetItems(new[] { itemId }, mode);

            // Yields null when the id is absent from the results, and also when a fetch reported
            // DoesNotExist, since that result carries no item.
            results.TryGetValue(itemId, out ClientItem retVal);

            return retVal;
        }

        public IReadOnlyDictionary<Guid, ClientItem> GetItems(IEnumerable<Guid> itemIds, ItemUpdateMode mode)
        {
            var retVal = new Dictionary<Guid, ClientItem>();
            IEnumerable<Guid> itemIdsToUpdate = null;

            // UpdateAll skips the local read and fetches every id. UpdateMissingOnly reads locally
            // and fetches only ids that are not stored. Any other mode answers from the database
            // alone.
            if (mode == ItemUpdateMode.UpdateAll)
            {
                itemIdsToUpdate = itemIds;
            }
            else
            {
                IReadOnlyDictionary<Guid, Database.Model.ClientItem> existingItems;
                using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
                {
                    existingItems = db.GetItems(itemIds);
                }

                foreach (Database.Model.ClientItem ci in existingItems.Values)
                    retVal[ci.Id] = ToClientItem(ci);

                if (mode == ItemUpdateMode.UpdateMissingOnly)
                    itemIdsToUpdate = itemIds.Where(ni => !existingItems.ContainsKey(ni));
            }

            if (null != itemIdsToUpdate && 0 < itemIdsToUpdate.Count())
            {
                IReadOnlyDictionary<Guid, ClientItemUpdateResult> itemResults;
                // Both flags are true here, so a requested id that the server returns and that
                // passes validation is stored even with no local record.
                lock (_lockClientItemsUpdate)
                    itemResults = UpdateClientItems(itemIdsToUpdate, true, true);

                // UpToDate, Unknown and DoesNotExist results alone do not raise the event.
                if (itemResults.Values.Any(nu => ClientItemUpdateResultType.New == nu.ResultType ||
                                                 ClientItemUpdateResultType.Updated == nu.ResultType ||
                                                 ClientItemUpdateResultType.Deleted == nu.ResultType))
                {
                    _updatedEvent.Invoke(new ClientItemsUpdatedEventArgs(itemResults));
                }

                // Server outcomes overwrite local copies. An id the server omits maps to null, or
                // to a snapshot of the local item that was just deleted.
                foreach (ClientItemUpdateResult ur in itemResults.Values)
                    retVal[ur.ItemId] = ur.ClientItem;
            }

            return retVal;
        }

        /// <summary>
        /// subCategoryId is ignored.
        /// </summary>
        [Obsolete("Use UpdateClientItems() or UpdateClientItems(Guid categoryId) with Guid.Empty set as categoryId")]
        public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateClientItems(
            Guid categoryId, Guid? subCategoryId) => UpdateClientItems(categoryId);

        /// <summary>
        /// Guid.Empty selects all categories.
        /// </summary>
        public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateClientItems() => UpdateClientItems(Guid.Empty);

        public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateClientItems(Guid categoryId)
        {
            IReadOnlyDictionary<Guid, ClientItemUpdateResult> retVal;
            // Held across the digest request and all follow-up fetches, so server fetches in
            // GetItems wait until this pass ends; events raised by ProcessClientItemDigests run
            // while it is held.
            lock (_lockClientItemsUpdate)
            {
                IReadOnlyDictionary<Guid, Database.Model.ClientItem> existing;
                DateTimeOffset? mostRecentLastModified;
                using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
                {
                    if (Guid.Empty.Equals(categoryId))
                    {
                        Logger.Info("Initiating request for all client items from the database.");
                    }
                    else
                    {
                        Logger.Info("Initiating request for client items for specific category: {0}", categoryId);
                    }
                    
                    existing = Guid.Empty.Equals(categoryId) ? 
                        db.GetItems() : 
                        db.GetItems(categoryId);

                    // A last-modified bound is read only for full requests; category requests pass
                    // null to the server.
                    mostRecentLastModified = Guid.Empty.Equals(categoryId) ? 
                        db.GetMostRecentLastModified() : 
                        null;
                }

                Logger.Info(
                    "Updating client items: Agent Id - {0}; Category - {1}; Most recent last modified - {2}", 
                    AgentState.Id, 
                    categoryId, 
                    mostRecentLastModified);
                // Wall-clock timing around the server call, used only for the log line.
                var stopWatchStart = DateTimeOffset.Now;
                IClientItems2 proxy = _clientItemsFactory.Create();
                ClientItemDigest[] itemDigests = proxy.GetClientItemDigestsByCategory(AgentState.Id, categoryId, mostRecentLastModified);
                var stopWatchEnd = DateTimeOffset.Now;
                Logger.Info(
                    "Received {0} digests in {1} ms.", 
                    itemDigests.Length, 
                    (stopWatchEnd - stopWatchStart).TotalMilliseconds);
                // allowAddAndRemove is false. Server-only digests are reported Unknown without a
                // fetch, stored items missing from the digests are left untouched and get no
                // result entry, and only hash mismatches lead to a fetch.
                retVal = ProcessClientItemDigests(itemDigests.ToDictionarySafe(nd => nd.ItemId), existing, false);
            }

            return retVal;
        }

        public IReadOnlyDictionary<Guid, ClientItem> GetItemsByType(Guid? typeId) => GetItemsByType(typeId, false);

        public IReadOnlyDictionary<Guid, ClientItem> GetItemsByType(Guid? typeId, bool enabledOnly)
        {
            IReadOnlyDictionary<Guid, Database.Model.ClientItem> items;

            using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
            {
                items = db.GetItems(typeId);
            }

            // With enabledOnly false every row is kept; with true only rows whose Enabled flag is
            // set.
            return items.Values.Where(ci => !enabledOnly || ci.Enabled).Select(ci => ToClientItem(ci))
                .ToDictionarySafe(ci => ci.ItemId);
        }

        private IReadOnlyDictionary<Guid, ClientItemUpdateResult> ProcessClientItemDigests(
            IReadOnlyDictionary<Guid, ClientItemDigest> digests, IReadOnlyDictionary<Guid, Database.Model.ClientItem> existing, bool allowAddAndRemove)
        {
            var retVal = new Dictionary<Guid, ClientItemUpdateResult>();

            // The union covers ids known to either side, and each id is classified by which side
            // has it.
            var itemIds = new HashSet<Guid>(existing.Keys.Concat(digests.Keys));

            using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
            {
                foreach (Guid itemId in itemIds)
                {
                    existing.TryGetValue(itemId, out Database.Model.ClientItem existingItem);
                    digests.TryGetValue(itemId, out ClientItemDigest newDigest);

                    //Not on server, but we have it locally - delete
                    if (null == newDigest && null != existingItem)
                    {
                        // Without permission to remove, a stored item missing from the digests
                        // gets no result entry at all.
                        if (allowAddAndRemove)
                        {
                            Logger.Verbose("Removing CI Digest = {0}", itemId);
                            db.DeleteItem(itemId);
                            retVal[itemId] = new ClientItemUpdateResult(itemId, ClientItemUpdateResultType.Deleted, ToClientItem(existingItem));
                        }
                    }
                    else if (null != newDigest && null == existingItem)
                    {
                        if (allowAddAndRemove)
                        {
                            Logger.Verbose("Adding CI Digest = {0}", itemId);
                            // New carries no item yet; the row is written only by the fetch below,
                            // in that fetch's own database context.
                            retVal[itemId] = new ClientItemUpdateResult(itemId, ClientItemUpdateResultType.New, null);
                        }
                        else
                            retVal[itemId] = new ClientItemUpdateResult(itemId, ClientItemUpdateResultType.Unknown, null);
                    }
                    else if(null != newDigest && null != existingItem)
                    {
                        // Ordinal comparison, so the stored ClientHash and the digest Hash must
                        // match exactly, case included; for example, "abc" against "ABC" counts as
                        // Updated.
                        if (0 != string.Compare(existingItem.ClientHash, newDigest.Hash, StringComparison.Ordinal))
                        {
                            Logger.Verbose("Updated CI Digest = {0}", itemId);
                            // Updated carries no item here; the fetch below replaces this entry.
                            retVal[itemId] = new ClientItemUpdateResult(itemId, ClientItemUpdateResultType.Updated);
                        }
                        else
                        {
                            Logger.Verbose("UpToDate CI Digest = {0}", itemId);
                            retVal[itemId] = new ClientItemUpdateResult(itemId, ClientItemUpdateResultType.UpToDate, ToClientItem(existingItem));
                        }
                    }
                }

                // Persists the deletions made in this loop; New and Updated rows are written later
                // by the fetch.
                db.SaveChanges();

            }

            // Both queries are lazy over retVal. They are consumed before retVal changes, because
            // the fetch enumerates the ids before the overwrite loop runs, and that order must be
            // kept.
            var itemsDeleted = retVal.Values.Where(ur => ur.ResultType == ClientItemUpdateResultType.Deleted);
            if (itemsDeleted.Any())
                _updatedEvent.Invoke(new ClientItemsUpdatedEventArgs(itemsDeleted.ToDictionarySafe(nr => nr.ItemId)));

            //New and changed items need to be fetched from the server
            var itemsAddedOrUpdated = retVal.Values.Where(ur => ur.ResultType == ClientItemUpdateResultType.New ||
                                                       ur.ResultType == ClientItemUpdateResultType.Updated);
            if (itemsAddedOrUpdated.Any())
            {
                var newUpdatedClientItemResults = UpdateClientItems(itemsAddedOrUpdated.Select(nau => nau.ItemId), true, true);

                //Update the net results with the updates from the server
                foreach (var result in newUpdatedClientItemResults.Values)
                {
                    Logger.Verbose("Update Result = {0} {1}", result.ItemId, result.ResultType);
                    retVal[result.ItemId] = result;
                }

                // Carries every fetched result whatever its type, including Deleted or
                // DoesNotExist outcomes from the fetch.
                _updatedEvent.Invoke(new ClientItemsUpdatedEventArgs(newUpdatedClientItemResults));
            }

            return retVal;
        }

        private IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateClientItems(
            IEnumerable<Guid> itemIds, bool allowAdd, bool allowAddFromUnknown)
        {
            // Every requested id gets exactly one result entry.
            var retVal = new Dictionary<Guid, ClientItemUpdateResult>();

            IClientItems2 proxy = _clientItemsFactory.Create();
            // One server call covers all ids; an id the server omits is handled below as gone.
            var itemsFromServer = proxy.GetClientItems(AgentState.Id, itemIds.ToArray())
                .ToDictionarySafe(ci => ci.ItemId);

            Logger.Verbose("{0} client items received from server", itemsFromServer.Count);

            using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
            {
                foreach (var itemId in itemIds)
                {
                    // An item that fails validation is treated as if the server had not sent it,
                    // so any local copy is deleted.
                    if (itemsFromServer.TryGetValue(itemId, out ClientItem itemFromServer) && ValidateClientItem(itemFromServer))
                    {
                        retVal[itemId] = ProcessUpdatedItemFromServer(itemFromServer, db, allowAdd, allowAddFromUnknown);
                    }
                    else
                    {
                        // GetItemOrUnknown finds either a full row or an unknown record. Either
                        // one is deleted, and the Deleted result carries a snapshot only when a
                        // full row existed.
                        var existingItem = db.GetItemOrUnknown(itemId);
                        if (null != existingItem)
                        {
                            db.DeleteItems(new[] { itemId });
                            retVal[itemId] = new ClientItemUpdateResult(itemId, ClientItemUpdateResultType.Deleted, 
                                null == existingItem.ClientItem ? null : ToClientItem(existingItem.ClientItem));
                        }
                        else
                            retVal[itemId] = new ClientItemUpdateResult(itemId, ClientItemUpdateResultType.DoesNotExist, null);
                    }
                }

                // A single SaveChanges at the end commits the adds, updates and deletes of this
                // batch.
                db.SaveChanges();
            }

            return retVal;
        }

        private bool ValidateClientItem(ClientItem itemFromServer)
        {
            bool itemIsValid = true;
            try
            {
                // Validators run in order. The first InvalidContractXmlException stops the loop
                // and marks the item invalid, while any other exception propagates to the caller.
                // With no validators the item is valid.
                foreach(var itemValidator in _itemValidators)
                    itemValidator.ValidateContractXml(itemFromServer.ItemId, itemFromServer.Xml, itemFromServer.DetachedSignatures);
            }
            catch(InvalidContractXmlException ex)
            {
                Logger.Exception(ex, "Error validating client item {0}.", ex.ItemId);
                // The full contract XML is logged only at verbose level.
                Logger.Verbose("Invalid contract XML: {0}", ex.ContractXml);
                itemIsValid = false;
            }

            return itemIsValid;
        }

        private ClientItemUpdateResult ProcessUpdatedItemFromServer(ClientItem itemFromServer, IClientItemDatabase db, bool allowAdd, bool allowAddFromUnknown)
        {
            ClientItemUpdateResult retVal;

            ClientItemOrUnknown clientItemOrClientItemUnknown = db.GetItemOrUnknown(itemFromServer.ItemId);

            // The null-conditional access treats a missing lookup result the same as one with
            // neither part set.
            if (null == clientItemOrClientItemUnknown?.ClientItemUnknown &&
                null == clientItemOrClientItemUnknown?.ClientItem)
            {
                // A brand-new item is stored and explicitly enabled only when allowAdd is true;
                // otherwise it is reported Unknown and nothing is written.
                if (allowAdd)
                {
                    Database.Model.ClientItem newDbItem = ToDbClientItem(itemFromServer);
                    newDbItem.Enabled = true;
                    db.AddOrUpdate(newDbItem);
                    retVal = new ClientItemUpdateResult(itemFromServer.ItemId, ClientItemUpdateResultType.New, itemFromServer);
                }
                else
                    retVal = new ClientItemUpdateResult(itemFromServer.ItemId, ClientItemUpdateResultType.Unknown, itemFromServer);
            }
            else
            {
                if (null != clientItemOrClientItemUnknown.ClientItem)
                {
                    // Equal hashes cause no write, but the result still carries the server's copy.
                    if (0 != string.Compare(clientItemOrClientItemUnknown.ClientItem.ClientHash, itemFromServer.Hash, StringComparison.Ordinal))
                    {
                        db.Update(ToDbClientItem(itemFromServer));
                        retVal = new ClientItemUpdateResult(itemFromServer.ItemId, ClientItemUpdateResultType.Updated, itemFromServer);
                    }
                    else
                        retVal = new ClientItemUpdateResult(itemFromServer.ItemId, ClientItemUpdateResultType.UpToDate, itemFromServer);
                }
                else
                {
                    // An item known only through an unknown record becomes a full row only when
                    // allowAddFromUnknown is true; this path does not set Enabled explicitly.
                    if(allowAddFromUnknown)
                    {
                        db.AddOrUpdate(ToDbClientItem(itemFromServer));
                        retVal = new ClientItemUpdateResult(itemFromServer.ItemId, ClientItemUpdateResultType.New, itemFromServer);
                    }
                    else
                        retVal = new ClientItemUpdateResult(itemFromServer.ItemId, ClientItemUpdateResultType.Unknown, itemFromServer);
                }
            }

            return retVal;
        }

        /// <summary>
        /// The contract hash is taken from the stored ClientHash.
        /// </summary>
        private ClientItem ToClientItem(Database.Model.ClientItem ci) => new ClientItem(ci.Id, ci.TypeId, ci.SubTypeId, ci.ContractTypeId, ci.Xml, ci.ClientHash);

        /// <summary>
        /// The server Hash fills both hash arguments, and the row is stamped with the current local
        /// time.
        /// </summary>
        private Database.Model.ClientItem ToDbClientItem(ClientItem ci) => new Database.Model.ClientItem(
            ci.ItemId, ci.ClientClassId, ci.TypeId, ci.SubTypeId, ci.Hash, ci.Hash, ci.Xml, DateTimeOffset.Now, false);

        /// <summary>
        /// Any exception is logged and turned into false, so callers learn only success or failure.
        /// </summary>
        public bool SetEncryptedClientPassword(Guid userId, string passwordHash, string encryptedPassword)
        {
            try
            {
                using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
                {
                    var clientItemPassword = new ClientItemPassword()
                    {
                        Id = userId,
                        PasswordHash = passwordHash,
                        Password = encryptedPassword,
                        LastModified = DateTime.Now
                    };

                    db.SetEncryptedClientPassword(clientItemPassword);
                    db.SaveChanges();
                    return true;
                }
            }
            catch(Exception ex)
            {
                Logger.Exception(ex, "Failed to set password");
                return false;
            }
        }

        /// <summary>
        /// Exceptions are logged and returned as null, so a null result does not by itself show
        /// whether the lookup failed.
        /// </summary>
        public string GetClientPasswordHash(Guid userId)
        {
            try
            {
                using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
                {
                    return db.GetClientPasswordHash(userId);
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Failed to get password hash");
                return null;
            }
        }

        /// <summary>
        /// Failures are logged and come back as null, the same handling as GetClientPasswordHash.
        /// </summary>
        public string GetEncryptedClientPassword(Guid userId)
        {
            try
            {
                using (IClientItemDatabase db = _clientItemDatabaseFactory.Create())
                {
                    return db.GetEncryptedClientPassword(userId);
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Failed to get password");
                return null;
            }
        }

        /// <summary>
        /// Static, so each lock is shared by every instance; GetItems fetches and full or category
        /// refreshes share _lockClientItemsUpdate.
        /// </summary>
        private readonly static object _lockUnknownItemsUpdate = new object();
        private readonly static object _lockClientItemsUpdate = new object();
        private readonly static object _lockApplicablePoliciesUpdate = new object();

        /// <summary>
        /// Set once in the constructor, from the argument or from ServiceLocation.
        /// </summary>
        private IClientItemDatabaseFactory _clientItemDatabaseFactory;
        private IClientItemsFactory _clientItemsFactory;
        private IAgentRegistrationFactory _agentRegistrationFactory;
        /// <summary>
        /// Enumerated again for every item that is validated, so the sequence must be safe to
        /// enumerate repeatedly.
        /// </summary>
        private IEnumerable<IClientItemValidator> _itemValidators;
        private EventManagerImpl<ClientItemsUpdatedEventArgs> _updatedEvent;
    }
}
