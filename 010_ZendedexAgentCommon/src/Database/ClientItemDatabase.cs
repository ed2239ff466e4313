/*
 * Wraps one EF Core context around an SQLite file whose name comes from the platform id and the
 * server key. The model maps only the string, integer and Unix-millisecond properties of four
 * tables, so every query and Find compares ids as the text that Guid.ToString() gives. Methods
 * change entities only in the change tracker, and nothing reaches the file until the caller runs
 * SaveChanges. Find-based methods see pending changes, and Live hides entities already marked for
 * deletion, so a pending delete counts as absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Zendedex.Agent.Common.Database.Model;

namespace Zendedex.Agent.Common.Database
{
    /// <summary>
    /// The client-item store of one platform (management server) in an SQLite file. Guids are
    /// stored as text in the "D" form, times as Unix milliseconds and flags as integers; the
    /// typed model properties are not mapped. Lookups are by the text form of the id.
    /// </summary>
    public class ClientItemDatabase : DbContext, IClientItemDatabase
    {
        public FileInfo DatabaseFile { get; private set; }

        public DbSet<ClientItem> ClientItems { get; set; }
        public DbSet<ClientItemUnknown> ClientItemsUnknown { get; set; }
        public DbSet<ClientItemRequest> ClientItemRequests { get; set; }
        public DbSet<ClientItemPassword> ClientItemPasswords { get; set; }

        /// <param name="platformId">The platform id the server gave the agent.</param>
        /// <param name="serverKey">Names the server, for example its host and path.</param>
        /// <param name="directory">The folder of the database files; it is not created here.</param>
        public ClientItemDatabase(Guid platformId, string serverKey, DirectoryInfo directory)
        {
            if (directory == null) throw new ArgumentNullException(nameof(directory));
            // Only the path is worked out here; the file is opened when the context first
            // connects, and no schema is created.
            DatabaseFile = new FileInfo(Path.Combine(directory.FullName, GetFileName(platformId, serverKey)));
        }

        /// <summary>
        /// "&lt;platform id&gt;_&lt;server key with only letters, digits, '.' and '-'&gt;_&lt;hash of the server key&gt;.db".
        /// The hash keeps server keys apart that read the same once cleaned.
        /// </summary>
        private static string GetFileName(Guid platformId, string serverKey)
        {
            // A null server key is treated as empty, giving an empty middle part of the name.
            serverKey = serverKey ?? string.Empty;
            var name = new StringBuilder();
            // Only the first 64 characters are cleaned into the name, but the hash covers the
            // whole key, so long keys with the same start still get different files.
            foreach (char c in serverKey.Take(64))
                name.Append(char.IsAsciiLetterOrDigit(c) || c == '.' || c == '-' ? c : '_');
            // These are the first 8 of the 32 hash bytes, written as 16 lowercase hex digits. For
            // example, the key "srv:8443/mgmt" gives the middle part "srv_8443_mgmt" followed by a
            // 16-digit hash.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serverKey)), 0, 8).ToLowerInvariant();
            return $"{platformId:N}_{name}_{hash}.db";
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Not pooled, so no handle stays open on the file once the context is disposed.
            optionsBuilder.UseSqlite(new SqliteConnectionStringBuilder
            {
                DataSource = DatabaseFile.FullName,
                Pooling = false
            }.ToString());
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            var item = modelBuilder.Entity<ClientItem>();
            item.ToTable("ClientItem");
            // The typed Guid, DateTimeOffset and bool properties are not columns; the string and
            // long properties below fill the Id, TypeId, LastModified and Enabled columns in their
            // place.
            item.Ignore(ci => ci.Id);
            item.Ignore(ci => ci.ContractTypeId);
            item.Ignore(ci => ci.TypeId);
            item.Ignore(ci => ci.SubTypeId);
            item.Ignore(ci => ci.LastModified);
            item.Ignore(ci => ci.Enabled);
            item.HasKey(ci => ci.IdStr);
            item.Property(ci => ci.IdStr).HasColumnName("Id");
            item.Property(ci => ci.ContractTypeIdStr).HasColumnName("ContractTypeId");
            item.Property(ci => ci.TypeIdStr).HasColumnName("TypeId");
            item.Property(ci => ci.SubTypeIdStr).HasColumnName("SubTypeId");
            item.Property(ci => ci.LastModifiedUnixTimeMs).HasColumnName("LastModified");
            item.Property(ci => ci.EnabledInt).HasColumnName("Enabled");
            // Indexed because GetItems(Guid) filters on the type id text.
            item.HasIndex(ci => ci.TypeIdStr);

            var unknown = modelBuilder.Entity<ClientItemUnknown>();
            unknown.ToTable("ClientItemUnknown");
            unknown.Ignore(u => u.Id);
            unknown.Ignore(u => u.LastRequested);
            unknown.HasKey(u => u.IdStr);
            unknown.Property(u => u.IdStr).HasColumnName("Id");
            unknown.Property(u => u.LastRequestedUnixTimeMs).HasColumnName("LastRequested");

            var request = modelBuilder.Entity<ClientItemRequest>();
            request.ToTable("ClientItemRequest");
            request.Ignore(r => r.Id);
            request.Ignore(r => r.LastRequested);
            request.HasKey(r => r.IdStr);
            request.Property(r => r.IdStr).HasColumnName("Id");
            request.Property(r => r.LastRequestedUnixTimeMs).HasColumnName("LastRequested");

            var password = modelBuilder.Entity<ClientItemPassword>();
            password.ToTable("ClientItemPassword");
            password.Ignore(p => p.Id);
            password.Ignore(p => p.LastModified);
            password.HasKey(p => p.IdStr);
            password.Property(p => p.IdStr).HasColumnName("Id");
            password.Property(p => p.LastModifiedUnixTimeMs).HasColumnName("LastModified");
        }

        public IReadOnlyDictionary<Guid, ClientItem> GetItems() => ToDictionary(ClientItems);

        public IReadOnlyDictionary<Guid, ClientItem> GetItems(Guid typeId)
        {
            // Guid.ToString() gives the lowercase dashed "D" form, so only rows stored in that
            // exact text match.
            string typeIdStr = typeId.ToString();
            return ToDictionary(ClientItems.Where(ci => ci.TypeIdStr == typeIdStr));
        }

        public IReadOnlyDictionary<Guid, ClientItem> GetItems(Guid? typeId) =>
            typeId.HasValue ? GetItems(typeId.Value) : GetItems();

        public IReadOnlyDictionary<Guid, ClientItem> GetItems(IEnumerable<Guid> itemIds)
        {
            List<string> ids = ToIdStrings(itemIds);
            // The id list becomes an SQL IN clause; null ids give an empty list and so an empty
            // dictionary.
            return ToDictionary(ClientItems.Where(ci => ids.Contains(ci.IdStr)));
        }

        public IEnumerable<ClientItemUnknown> GetItemsUnknown() => ClientItemsUnknown.ToList();

        public IEnumerable<ClientItem> RegisterInterest(IEnumerable<Guid> itemIds)
        {
            List<string> ids = ToIdStrings(itemIds);
            List<ClientItem> known = ClientItems.Where(ci => ids.Contains(ci.IdStr)).ToList();
            Dictionary<string, ClientItemUnknown> unknown = ClientItemsUnknown
                .Where(u => ids.Contains(u.IdStr))
                .ToDictionary(u => u.IdStr);

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Example: ids A, B and C, with A stored and B unknown. B gets LastRequested set to
            // now, C is added as a new unknown entry, and only A is returned. Ids that are already
            // unknown are refreshed, not skipped.
            foreach (string id in ids.Except(known.Select(ci => ci.IdStr)))
            {
                if (unknown.TryGetValue(id, out ClientItemUnknown existing))
                    existing.LastRequested = now;
                else
                    ClientItemsUnknown.Add(new ClientItemUnknown { IdStr = id, LastRequested = now });
            }

            // Nothing is saved here; the changed and added unknown entries wait for SaveChanges.
            return known;
        }

        public ClientItemOrUnknown GetItemOrUnknown(Guid itemId)
        {
            string id = itemId.ToString();
            // Find checks tracked entities before the database, so items added in this context are
            // seen. Both parts are set when an id is stored and still listed as unknown.
            ClientItem item = Live(ClientItems.Find(id));
            ClientItemUnknown unknown = Live(ClientItemsUnknown.Find(id));
            if (item == null && unknown == null) return null;

            return new ClientItemOrUnknown { ItemId = itemId, ClientItem = item, ClientItemUnknown = unknown };
        }

        public void AddOrUpdate(ClientItem item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            // Find may return an entity already marked Deleted in this context. CopyTo then turns
            // that delete into an update, instead of adding a second entity with the same key.
            ClientItem existing = ClientItems.Find(item.IdStr);
            if (existing == null)
                ClientItems.Add(item);
            else
                CopyTo(existing, item);

            // Storing an item ends its unknown state, so its unknown row is removed in the same
            // set of pending changes.
            ClientItemUnknown unknown = ClientItemsUnknown.Find(item.IdStr);
            if (unknown != null)
                ClientItemsUnknown.Remove(unknown);
        }

        public void Update(ClientItem item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));

            // Unlike AddOrUpdate, a pending delete counts as absent here, so updating an item
            // deleted in this context throws.
            ClientItem existing = Live(ClientItems.Find(item.IdStr));
            if (existing == null) throw new InvalidOperationException($"Client item {item.IdStr} is not stored.");
            CopyTo(existing, item);
        }

        public void DeleteItem(Guid itemId) => DeleteItems(new[] { itemId });

        public void DeleteItems(Guid[] itemIds)
        {
            List<string> ids = ToIdStrings(itemIds);
            // RemoveRange enumerates the query, which loads the matching saved rows and marks them
            // deleted; the rows are removed at SaveChanges.
            ClientItems.RemoveRange(ClientItems.Where(ci => ids.Contains(ci.IdStr)));
            ClientItemsUnknown.RemoveRange(ClientItemsUnknown.Where(u => ids.Contains(u.IdStr)));
        }

        public DateTimeOffset? GetMostRecentLastModified()
        {
            // Casting to long? makes Max over an empty table return null instead of throwing, and
            // that null becomes the result.
            long? lastModified = ClientItems.Max(ci => (long?)ci.LastModifiedUnixTimeMs);
            return lastModified.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(lastModified.Value) : (DateTimeOffset?)null;
        }

        public void SetEncryptedClientPassword(ClientItemPassword password)
        {
            if (password == null) throw new ArgumentNullException(nameof(password));

            // Uses the same add-or-copy scheme as AddOrUpdate; copying is skipped when the caller
            // passed the tracked entity itself.
            ClientItemPassword existing = ClientItemPasswords.Find(password.IdStr);
            if (existing == null)
                ClientItemPasswords.Add(password);
            else if (!ReferenceEquals(existing, password))
                Entry(existing).CurrentValues.SetValues(password);
        }

        public string GetClientPasswordHash(Guid id)
        {
            string idStr = id.ToString();
            // These projections query the saved rows, so a password set since the last SaveChanges
            // is not returned yet.
            return ClientItemPasswords.Where(p => p.IdStr == idStr).Select(p => p.PasswordHash).FirstOrDefault();
        }

        public string GetEncryptedClientPassword(Guid id)
        {
            string idStr = id.ToString();
            return ClientItemPasswords.Where(p => p.IdStr == idStr).Select(p => p.Password).FirstOrDefault();
        }

        /// <summary>Copies the columns of item onto the tracked entity; a pending delete becomes an update.</summary>
        private void CopyTo(ClientItem existing, ClientItem item)
        {
            var entry = Entry(existing);
            // SetValues copies the mapped property values of item onto the tracked entry; it is
            // skipped when both are the same object.
            if (!ReferenceEquals(existing, item))
                entry.CurrentValues.SetValues(item);
            // Resetting Deleted to Modified keeps the row and writes the new values at
            // SaveChanges, instead of removing the row.
            if (entry.State == EntityState.Deleted)
                entry.State = EntityState.Modified;
        }

        /// <summary>Null for an entity that is already marked for deletion in this context.</summary>
        private T Live<T>(T entity) where T : class =>
            entity != null && Entry(entity).State == EntityState.Deleted ? null : entity;

        private static List<string> ToIdStrings(IEnumerable<Guid> ids) =>
            (ids ?? Enumerable.Empty<Guid>()).Select(id => id.ToString()).Distinct().ToList();

        private static IReadOnlyDictionary<Guid, ClientItem> ToDictionary(IQueryable<ClientItem> items)
        {
            var result = new Dictionary<Guid, ClientItem>();
            // Enumerating runs the query. The key is the typed Id property, and a later item with
            // the same Id replaces an earlier one.
            foreach (ClientItem item in items)
                result[item.Id] = item;
            return result;
        }
    }
}
