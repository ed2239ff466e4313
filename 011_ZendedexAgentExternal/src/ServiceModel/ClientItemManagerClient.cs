using Elderen.Core.Collections.Generic;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ClientItems;
using System;
using System.Collections.Generic;
using System.Linq;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Runtime;
using ClientItemUpdateResultModel = Zendedex.Agent.Common.ServiceModel.Models.ClientItemUpdateResult;

namespace Zendedex.Agent.External.ServiceModel
{
	/// <summary>
	/// A client connected to the query manager
	/// </summary>
	public sealed class ClientItemManagerClient : AgentServiceClientBase, IClientItemManager
	{
		#region Constructor

		/// <summary>
		/// Most members below throw, because only the update and by-type queries have service
		/// routes.
		/// </summary>
		public ClientItemManagerClient(Uri serviceUri, string sharedSecret)
			: base(serviceUri, sharedSecret)
		{
		}

		#endregion

		#region IClientItemManager

		/// <summary>
		/// Returns the client policies that are applicable to the agent.  This consists of the policy items that have been downloaded based on the last call to UpdateQueries
		/// </summary>
		public IReadOnlyDictionary<Guid, ClientItem> ApplicablePolicies => throw new NotSupportedException();

		/// <summary>
		/// Raised when items are updated.
		/// </summary>
		public EventManager<ClientItemsUpdatedEventArgs> ClientItemsUpdated => throw new InvalidOperationException("Cannot access client item events externally");

		/// <summary>
		/// Returns the client password hash for the user.
		/// </summary>
		/// <param name="userId">The <see cref="Guid"/> of the agent user id that uses these credentials.</param>
		/// <returns>The client password hash.</returns>
		public string GetClientPasswordHash(Guid userId)
		{
			// The password and single-item members throw NotSupportedException instead of calling
			// the service.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Returns the encrypted client password for the user.
		/// </summary>
		/// <param name="userId">The <see cref="Guid"/> of the agent user id that uses these credentials.</param>
		/// <returns>The encrypted client password.</returns>
		public string GetEncryptedClientPassword(Guid userId)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets the specified <see cref="ClientItem"/>.
		/// </summary>
		/// <param name="itemId">The <see cref="Guid"/> of a client item.</param>
		/// <param name="mode">Indicates whether this call should cause a refresh of the item if it exists locally.</param>
		/// <returns>The downloaded or locally stored <see cref="ClientItem"/> refered to by the <paramref name="itemId"/></returns>
		public ClientItem GetItem(Guid itemId, ItemUpdateMode mode)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets the specified <see cref="ClientItem"/>s.
		/// </summary>
		/// <param name="itemIds">The ids of the requested <see cref="ClientItem"/>.</param>
		/// <param name="mode">Indicates whether this call should cause a refresh of the queries if they exists locally.</param>
		/// <returns>An <see cref="IReadOnlyDictionary{TKey,TValue}"/> containing the locally stored queries refered by id in the <paramref name="itemIds"/> collection.</returns>
		public IReadOnlyDictionary<Guid, ClientItem> GetItems(IEnumerable<Guid> itemIds, ItemUpdateMode mode)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Gets client items of a particular type.
		/// </summary>
		/// <param name="typeId">The id of the query type to get</param>
		/// <returns>A dictionary of client items hashed by item ids.</returns>
		public IReadOnlyDictionary<Guid, ClientItem> GetItemsByType(Guid? typeId)
		{
			// A null typeId formats as an empty string, giving "getitemsbytype?typeId=". The body
			// is an empty JSON string.
			var items = InvokePost<ClientItem[]>(string.Format("getitemsbytype?typeId={0}", typeId), string.Empty);

			// The returned items are keyed by ItemId.
			return items.ToDictionarySafe(nr => nr.ItemId);
		}

		/// <summary>
		/// Analyzes a given a client item digest and downloads the client item if it is missing or the hash was updated. Then, it will process the applicable policy for the logged in user.
		/// </summary>
		/// <param name="clientItemPolicyDigests">List of client item digest for client software and OS</param>
		/// <returns>A dictionary of <see cref="ClientItemUpdateResult"/> values hashed by item ids.</returns>
		public IReadOnlyDictionary<Guid, ClientItemUpdateResult> ProcessApplicablePolicies(IReadOnlyList<ClientItemDigest> clientItemPolicyDigests)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Registers interest in items in addition to these that are explicitly returned by the service. 
		/// </summary>
		/// <param name="itemIdsOfInterest">The item ids that we absolutely want to register. This could be due to configuration or user input.</param>
		/// <returns>Update logic will run on the queries of interest once the foreground queries are updated. These queries will not need an explicit call to <see cref="IClientItemManager.UpdateClientItems"/> or any related methods</returns>
		/// <remarks>This change is only for the runtime duration of the client.</remarks>
		public IReadOnlySet<Guid> RegisterInterest(IEnumerable<Guid> itemIdsOfInterest)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Sets the encrypted client password for the user.
		/// </summary>
		/// <param name="userId">The <see cref="Guid"/> of the agent user id that uses these credentials.</param>
		/// <param name="passwordHash">The hash of the agent client password.</param>
		/// <param name="encryptedPassword">The transport encrypted client password.</param>
		/// <returns></returns>
		public bool SetEncryptedClientPassword(Guid userId, string passwordHash, string encryptedPassword)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Updates all query items in the composite.
		/// </summary>
		public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateApplicablePolicies()
		{
			// The service returns its own result model, aliased above to avoid a clash with the
			// contract type of the same name. Each result is mapped to the contract type.
			var results = InvokePost<ClientItemUpdateResultModel[]>("policiesupdated", string.Empty);

			return results.Select(nr => new ClientItemUpdateResult(nr.ItemId, nr.ResultType, nr.ClientItem)).ToDictionarySafe(nr => nr.ItemId);
		}

		/// <summary>
		/// Updates query items of a particular category.
		/// </summary>
		/// <param name="categoryId">The id of the query category to update</param>
		/// <param name="subCategoryId">The id of the query subcategory to update</param>
		/// <returns>A dictionary of <see cref="ClientItemUpdateResult"/> values hashed by item ids.</returns>
		public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateClientItems(Guid categoryId, Guid? subCategoryId)
		{
			// A null subcategory is sent as Guid.Empty, so the service sees the same value for
			// null and an explicit Guid.Empty.
			var subCategoryIdValue = subCategoryId.HasValue ? subCategoryId.Value : Guid.Empty;

			var results = InvokePost<ClientItemUpdateResultModel[]>(string.Format("updated?categoryId={0}&subCategoryId={1}", categoryId, subCategoryIdValue), string.Empty);

			return results.Select(nr => new ClientItemUpdateResult(nr.ItemId, nr.ResultType, nr.ClientItem)).ToDictionarySafe(nr => nr.ItemId);
		}

		/// <summary>
		/// Updates all query items in the composite.
		/// </summary>
		public IReadOnlyDictionary<Guid, ClientItemUpdateResult> UpdateUnknownClientItems()
		{
			// Only the route differs from UpdateApplicablePolicies; the mapping to contract
			// results is the same.
			var results = InvokePost<ClientItemUpdateResultModel[]>("updatedunknown", string.Empty);

			return results.Select(nr => new ClientItemUpdateResult(nr.ItemId, nr.ResultType, nr.ClientItem)).ToDictionarySafe(nr => nr.ItemId);
		}

		#endregion
	}
}
