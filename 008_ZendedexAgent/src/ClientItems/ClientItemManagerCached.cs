using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Elderen.Core.Collections.Generic;
using Elderen.Data.Contracts.Agent.ClientItems;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Runtime;

using Zendedex.Agent.Common.Threading;

namespace Zendedex.Agent.ClientItems
{
  /// <summary>
  /// A manager that encapsulates another to provide caching capability
  /// </summary>
  public sealed class ClientItemManagerCached : IClientItemManager
  {
    #region Private fields

    private WorkerThread _commitInterestWorker;
    private WorkerThread _cleanupCacheWorker;

    HashSet<Guid> _itemsOfInterest = new HashSet<Guid>();

    /// <summary>
    /// Lock for _itemsOfInterest 
    /// </summary>
    private object _lockItemsOfInterest = new object();

    private readonly IClientItemManager _inner;
    private readonly ConcurrentDictionary<Guid, CachedItem> _cachedItems = new ConcurrentDictionary<Guid, CachedItem>();

    /// <summary>
    /// Entries older than this are not served, and the cleanup worker clears everything at this
    /// interval.
    /// </summary>
    private readonly TimeSpan _cacheLife = TimeSpan.FromMinutes(30);

    #endregion

    #region Construction

    /// <summary>
    /// Create a new instance, encapsulating another
    /// </summary>
    /// <param name="inner"></param>
    public ClientItemManagerCached(IClientItemManager inner)
    {
      _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    #endregion

    public void Start()
    {
      // Start may be called only once per Stop; Stop resets the worker fields to null.
      if (_commitInterestWorker != null) throw new InvalidOperationException("Worker already started.");

      // Updates in the inner manager clear this cache; the handler is removed in Stop.
      _inner.ClientItemsUpdated.Event += ClientItemsUpdated_Event;

      // Commit registered interests periodically
      _commitInterestWorker = new WorkerThread()
      {
        WorkInterval = TimeSpan.FromMinutes(5)
      };

      _commitInterestWorker.Working += (s, e) => OnWorkerProcess();
      // Running the commit on Ending as well flushes interests collected since the last
      // five-minute run when the worker stops.
      _commitInterestWorker.Ending += (s, e) => OnWorkerProcess();
      _commitInterestWorker.Start();


      // Cleanup every _cacheLife
      _cleanupCacheWorker = new WorkerThread()
      {
        WorkInterval = _cacheLife
      };
      // Clearing the whole cache every _cacheLife bounds its size, because entries are never
      // removed one by one.
      _cleanupCacheWorker.Working += (s, e) => Clear();
      _cleanupCacheWorker.Start();
    }

    private void ClientItemsUpdated_Event(object sender, ClientItemsUpdatedEventArgs e)
    {
      Clear();
    }

    public void RequestStop()
    {
      _commitInterestWorker?.RequestStop();
      _cleanupCacheWorker?.RequestStop();
    }

    public void Stop(int timeout)
    {
      RequestStop();

      if (_commitInterestWorker != null)
      {
        // The unsubscribe is tied to the commit worker because Start subscribes only when creating
        // that worker.
        _inner.ClientItemsUpdated.Event -= ClientItemsUpdated_Event;

        _commitInterestWorker.Stop(timeout);
        _commitInterestWorker = null;
      }

      if (_cleanupCacheWorker != null)
      {
        _cleanupCacheWorker.Stop(timeout);
        _cleanupCacheWorker = null;
      }
    }

    #region IClientItemManager methods
    /// <inheritdoc/>
    public IReadOnlyDictionary<Guid, ClientItem> ApplicablePolicies => _inner.ApplicablePolicies;

    /// <inheritdoc/>
    public EventManager<ClientItemsUpdatedEventArgs> ClientItemsUpdated => _inner.ClientItemsUpdated;

    public void Clear()
    {
      _cachedItems.Clear();
    }

    /// <summary>
    /// Worker process for commiting registered interests in client items
    /// to the inner <see cref="IClientItemManager"/>.
    /// </summary>
    void OnWorkerProcess()
    {
      RegisterItemsOfInterest();
    }

    /// <summary>
    /// Register interests in client items
    /// Send _itemsOfInterest to the inner <see cref="IClientItemManager"/>, and clear it.
    /// </summary>
    private void RegisterItemsOfInterest()
    {
      lock (_lockItemsOfInterest)
      {
        if (_itemsOfInterest.Count != 0)
        {
          // The set is swapped out only after the inner call succeeds, so ids it failed to send
          // are sent on the next run.
          // This runs while holding the lock, so RegisterInterest callers block until the inner
          // call returns.
          _inner.RegisterInterest(_itemsOfInterest);
          _itemsOfInterest = new HashSet<Guid>();
        }
      }
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<Guid, ClientItemUpdateResult> ProcessApplicablePolicies(IReadOnlyList<ClientItemDigest> clientItemPolicyDigests)
    {
      var retVal = _inner.ProcessApplicablePolicies(clientItemPolicyDigests);

      // Clearing after the inner call makes later lookups reread items the update may have
      // changed.
      Clear(); // Just to be sure

      return retVal;
    }

    /// <summary>
    /// Register interest in <see cref="ClientItem"/>s
    /// </summary>
    public IReadOnlySet<Guid> RegisterInterest(IEnumerable<Guid> itemIdsOfInterest)
    {
      if (itemIdsOfInterest != null)
      {
        lock (_lockItemsOfInterest)
        {
          // Just collect the items of interest for now
          foreach (var id in itemIdsOfInterest)
          {
            _itemsOfInterest.Add(id);
          }
        }
      }

      // The returned set only echoes the input with duplicates removed; interest is not passed on
      // until the next worker run.
      return new HashSet<Guid>(itemIdsOfInterest ?? Enumerable.Empty<Guid>()).AsReadOnly();
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateUnknownClientItems()
    {
      var retVal = _inner.UpdateUnknownClientItems();

      Clear(); // Just to be sure

      return retVal;
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateClientItems(Guid categoryId, Guid? subCategoryId)
    {
      var retVal = _inner.UpdateClientItems(categoryId, subCategoryId);

      Clear(); // Just to be sure

      return retVal;
    }

    /// <inheritdoc/>
    public ClientItem GetItem(Guid itemId, ItemUpdateMode mode)
    {
      ClientItem retVal = null;

      if (ItemUpdateMode.NONE == mode || ItemUpdateMode.IGNORE_IF_NOT_FOUND == mode)
      {
        // Lookup in the cache first

        var cachedItem = _cachedItems.GetOrAdd(itemId, (iid) => GetInnerItem(iid, mode));

        // A GetOrAdd entry can be older than _cacheLife because removal happens only on Clear; a
        // stale entry falls through and is refetched below.
        if (DateTime.Now.Subtract(cachedItem.CacheTime) < _cacheLife)
        {
          retVal = cachedItem.ClientItem;
        }
      }

      // This is reached for stale entries, for update modes other than NONE and
      // IGNORE_IF_NOT_FOUND, and for cached null items, so those are never served from the cache.
      if (retVal == null)
      {
        // Request the item from the inner ClientItemManager to avoid a loop
        var innerItem = GetInnerItem(itemId, mode);
        // The indexer overwrites any stale entry; a null item is stored too, so GetItem repeats
        // the inner call on every request for a missing id.
        _cachedItems[itemId] = innerItem;
        retVal = innerItem.ClientItem;  // NOTE: retVal could be null
      }

      return retVal;
    }

    private CachedItem GetInnerItem(Guid itemId, ItemUpdateMode mode)
    {
      return new CachedItem(_inner.GetItem(itemId, mode));
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<Guid, ClientItem> GetItems(IEnumerable<Guid> itemIds, ItemUpdateMode mode)
    {
      var retVal = new Dictionary<Guid, ClientItem>();

      if (itemIds == null) throw new ArgumentNullException(nameof(itemIds));

      // Lookup in the cache first

      if (ItemUpdateMode.NONE == mode || ItemUpdateMode.IGNORE_IF_NOT_FOUND == mode)
      {
        foreach (var itemId in itemIds)
        {
          // Null items are skipped here, so ids the inner manager could not find are always
          // requested from it again.
          if (_cachedItems.TryGetValue(itemId, out CachedItem cachedItem) &&
              DateTime.Now.Subtract(cachedItem.CacheTime) < _cacheLife &&
              cachedItem.ClientItem != null)
          {
            retVal[itemId] = cachedItem.ClientItem;
          }
        }
      }

      // This is lazy, so it is evaluated again by Any() and by the inner call, and itemIds is
      // enumerated more than once; pass a materialized collection.
      var nonCachedItemIds = itemIds.Where(id => !retVal.ContainsKey(id));

      if (nonCachedItemIds.Any())
      {
        // Request the item from the inner ClientItemManager to avoid a loop
        var nonCachedItems = _inner.GetItems(nonCachedItemIds, mode);
        foreach (var nonCachedItem in nonCachedItems.Values)
        {
          retVal[nonCachedItem.ItemId] = nonCachedItem; // NOTE: Can't be null
        }
      }

      return retVal;
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<Guid, ClientItem> GetItemsByType(Guid? typeId)
    {
      return _inner.GetItemsByType(typeId);
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateApplicablePolicies()
    {
      return _inner.UpdateApplicablePolicies();
    }
    #endregion

    #region Switch credentials related IClientItemManager methods
    /// <inheritdoc/>
    public bool SetEncryptedClientPassword(Guid userId, string passwordHash, string encryptedPassword)
    {
      return _inner.SetEncryptedClientPassword(userId, passwordHash, encryptedPassword);
    }

    /// <inheritdoc/>
    public string GetClientPasswordHash(Guid userId)
    {
      return _inner.GetClientPasswordHash(userId);
    }

    /// <inheritdoc/>
    public string GetEncryptedClientPassword(Guid userId)
    {
      return _inner.GetEncryptedClientPassword(userId);
    }
    #endregion

    #region CachedItem class
    private sealed class CachedItem
    {
      private readonly ClientItem _clientItem;
      /// <summary>
      /// When this item was cached
      /// </summary>
      private readonly DateTime _cacheTime;

      public ClientItem ClientItem => _clientItem;
      public DateTime CacheTime => _cacheTime;

      public CachedItem(ClientItem clientItem)
      {
        _clientItem = clientItem;
        // Local time is used both here and in the age checks, so a clock change can make entries
        // look fresher or older than they are.
        _cacheTime = DateTime.Now;
      }
    }
    #endregion
  }
}
