namespace Zendedex.Agent.External.ClientItems
{
	using System;
	using System.Collections.Generic;
	using Elderen.Core.Collections.Generic;
	using Elderen.Data.Contracts.Agent.ClientItems;
	using Zendedex.Agent.Common.ClientItems;
	using Zendedex.Agent.Common.Runtime;
	using Zendedex.Agent.Common.ServiceModel;

	/// <summary>
	/// Client item manager
	/// </summary>
	[Export(typeof(IClientItemManager))]
	public sealed class ClientItemManager : IClientItemManager, IDisposable
	{
		#region Private fields
		
		/// <summary>
		/// Every member forwards to this client unchanged. With the HTTP client from
		/// ClientItemManagerClientFactory, only GetItemsByType, UpdateApplicablePolicies,
		/// UpdateClientItems and UpdateUnknownClientItems reach the service; the other members
		/// throw NotSupportedException.
		/// </summary>
		private IClientItemManager _inner;

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ClientItemManager"/> class for MEF exporting
		/// </summary>
		public ClientItemManager(IAgentServiceClientFactory<IClientItemManager> clientFactory)
		{
			// There is no service-location fallback here, unlike AgentController, so a missing
			// factory fails construction at once.
			if (clientFactory == null) throw new ArgumentNullException(nameof(clientFactory));
			// The client is created once and kept for the lifetime of this instance; no call here
			// replaces it.
			_inner = clientFactory.CreateClient();
		}
		
		#endregion

		#region IDisposable members

		/// <summary>
		/// Disposal is passed on only when the created client implements IDisposable; otherwise
		/// this does nothing. A second call repeats the inner call, so the inner client decides
		/// whether that is harmless.
		/// </summary>
		public void Dispose()
		{
			(_inner as IDisposable)?.Dispose();
		}

		#endregion

		#region IClientItemManager members

		/// <summary>
		/// Returns the client policies that are applicable to the agent.  This consists of the policy items that have been downloaded based on the last call to ProcessApplicablePolicies or UpdateApplicablePolicies.
		/// </summary>
		public IReadOnlyDictionary<Guid, ClientItem> ApplicablePolicies => _inner.ApplicablePolicies;

		/// <summary>
		/// Raised when items are updated.
		/// </summary>
		public EventManager<ClientItemsUpdatedEventArgs> ClientItemsUpdated => throw new InvalidOperationException("Cannot access client item events externally.");

		/// <summary>
		/// Gets the specified <see cref="ClientItem"/>.
		/// </summary>
		/// <param name="itemId">The <see cref="Guid"/> of a client item.</param>
		/// <param name="mode">Indicates whether this call should cause a refresh of the item if it exists locally.</param>
		/// <returns>The downloaded or locally stored <see cref="ClientItem"/> refered to by the <paramref name="itemId"/></returns>
		public ClientItem GetItem(Guid itemId, ItemUpdateMode mode)
		{
			// Exceptions from the inner client reach the caller as thrown. With the HTTP client,
			// this call always ends in NotSupportedException rather than a lookup.
			return _inner.GetItem(itemId, mode);
		}

		/// <summary>
		/// Gets the specified <see cref="ClientItem"/>s.
		/// </summary>
		/// <param name="itemIds">The ids of the requested <see cref="ClientItem"/>.</param>
		/// <param name="mode">Indicates whether this call should cause a refresh of the client items if they exists locally.</param>
		/// <returns>An <see cref="IReadOnlyDictionary{TKey,TValue}"/> containing the locally stored client items referred by id in the <paramref name="itemIds"/> collection.</returns>
		public IReadOnlyDictionary<Guid, ClientItem> GetItems(IEnumerable<Guid> itemIds, ItemUpdateMode mode)
		{
			// The id sequence is passed on as given, so null, empty or duplicate ids are left to
			// the inner client to handle.
			return _inner.GetItems(itemIds, mode);
		}

		/// <summary>
		/// Gets client items of a particular type.
		/// </summary>
		/// <param name="typeId">The id of the query type to get</param>
		/// <returns>A dictionary of client items hashed by item ids.</returns>
		public IReadOnlyDictionary<Guid, ClientItem> GetItemsByType(Guid? typeId) => _inner.GetItemsByType(typeId);


		/// <summary>
		/// Analyzes a given a client item digest and downloads the client item if it is missing or the hash was updated. Then, it will update only the client items provided in the digest.
		/// </summary>
		/// <param name="clientItemPolicyDigests">List of client item digest for client software and OS</param>
		/// <returns>A dictionary of <see cref="ClientItemUpdateResult"/> values hashed by item ids.</returns>
		public IReadOnlyDictionary<Guid, ClientItemUpdateResult> ProcessApplicablePolicies(IReadOnlyList<ClientItemDigest> clientItemPolicyDigests) => _inner.ProcessApplicablePolicies(clientItemPolicyDigests);

		/// <summary>
		/// Registers interest in items in addition to these that are explicitly returned by the service. 
		/// </summary>
		/// <param name="itemIdsOfInterest">The item ids that we absolutely want to register. This could be due to configuration or user input.</param>
		/// <returns>Update logic will run on the client items of interest once the foreground client items are updated. These client items will not need an explicit call to <see cref="IClientItemManager.UpdateClientItems"/> or any related methods</returns>
		/// <remarks>This change is only for the runtime duration of the client.</remarks>
		public IReadOnlySet<Guid> RegisterInterest(IEnumerable<Guid> itemIdsOfInterest) => _inner.RegisterInterest(itemIdsOfInterest);

		/// <summary>
		/// Updates all client items in the composite.
		/// </summary>
		/// <returns>Update results</returns>
		public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateApplicablePolicies() => _inner.UpdateApplicablePolicies();

		/// <summary>
		/// Updates client items of a particular category.
		/// </summary>
		/// <param name="categoryId">The id of the query category to update</param>
		/// <param name="subCategoryId">The id of the query subcategory to update</param>
		/// <returns>A dictionary of <see cref="ClientItemUpdateResult"/> values hashed by item ids.</returns>
		public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateClientItems(Guid categoryId, Guid? subCategoryId) => _inner.UpdateClientItems(categoryId, subCategoryId);

		/// <summary>
		/// Updates all client items in the composite.
		/// </summary>
		public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateUnknownClientItems() => _inner.UpdateUnknownClientItems();

		/// <summary>
		/// Sets the encrypted client password for the user.
		/// </summary>
		/// <param name="userId">The <see cref="Guid"/> of the agent user id that uses these credentials.</param>
		/// <param name="passwordHash">The hash of the agent client password.</param>
		/// <param name="encryptedPassword">The trramsport encrypted client password.</param>
		/// <returns></returns>
		public bool SetEncryptedClientPassword(Guid userId, string passwordHash, string encryptedPassword) => _inner.SetEncryptedClientPassword(userId, passwordHash, encryptedPassword);

		/// <summary>
		/// Returns the client password hash for the user.
		/// </summary>
		/// <param name="userId">The <see cref="Guid"/> of the agent user id that uses these credentials.</param>
		/// <returns>The client password hash.</returns>
		public string GetClientPasswordHash(Guid userId) => _inner.GetClientPasswordHash(userId);

		/// <summary>
		/// Returns the encrypted client password for the user.
		/// </summary>
		/// <param name="userId">The <see cref="Guid"/> of the agent user id that uses these credentials.</param>
		/// <returns>The encrypted client password.</returns>
		public string GetEncryptedClientPassword(Guid userId) => _inner.GetEncryptedClientPassword(userId);
		#endregion
	}
}
