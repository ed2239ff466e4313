using System;
using System.Collections.Generic;
using System.IO;
using Zendedex.Agent.Common.Database.Model;

namespace Zendedex.Agent.Common.Database
{
    /// <summary>
    /// The local store of client items, of ids the agent is interested in but has not fetched yet
    /// (unknown items), and of encrypted client passwords. Items returned are tracked, so changes
    /// made to them are written by <see cref="SaveChanges"/>; so are adds, updates and deletes.
    /// </summary>
    public interface IClientItemDatabase : IDisposable
    {
        FileInfo DatabaseFile { get; }

        /// <summary>All stored items by id.</summary>
        IReadOnlyDictionary<Guid, ClientItem> GetItems();

        /// <summary>The stored items of the given type.</summary>
        IReadOnlyDictionary<Guid, ClientItem> GetItems(Guid typeId);

        /// <summary>The stored items of the given type, or all items when typeId is null.</summary>
        IReadOnlyDictionary<Guid, ClientItem> GetItems(Guid? typeId);

        /// <summary>The stored items among the given ids; ids not stored are left out.</summary>
        IReadOnlyDictionary<Guid, ClientItem> GetItems(IEnumerable<Guid> itemIds);

        /// <summary>The ids registered as interesting that have no stored item yet.</summary>
        IEnumerable<ClientItemUnknown> GetItemsUnknown();

        /// <summary>
        /// Records every id that is neither stored nor already unknown as unknown, and returns the
        /// stored items among the ids.
        /// </summary>
        IEnumerable<ClientItem> RegisterInterest(IEnumerable<Guid> itemIds);

        /// <summary>The stored or unknown entry of the id, or null when it is neither.</summary>
        ClientItemOrUnknown GetItemOrUnknown(Guid itemId);

        /// <summary>Adds the item, or overwrites the stored one with the same id; the id stops being unknown.</summary>
        void AddOrUpdate(ClientItem item);

        /// <summary>Overwrites the stored item with the same id.</summary>
        void Update(ClientItem item);

        /// <summary>Removes the stored and the unknown entry of the id.</summary>
        void DeleteItem(Guid itemId);

        /// <summary>Removes the stored and the unknown entries of the ids.</summary>
        void DeleteItems(Guid[] itemIds);

        /// <summary>The latest LastModified of the stored items, or null when there are none.</summary>
        DateTimeOffset? GetMostRecentLastModified();

        /// <summary>Adds or replaces the password entry with the same id.</summary>
        void SetEncryptedClientPassword(ClientItemPassword password);

        /// <summary>The stored password hash of the id, or null.</summary>
        string GetClientPasswordHash(Guid id);

        /// <summary>The stored encrypted password of the id, or null.</summary>
        string GetEncryptedClientPassword(Guid id);

        int SaveChanges();
    }
}
