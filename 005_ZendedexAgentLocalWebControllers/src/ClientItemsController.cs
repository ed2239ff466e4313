/*
 * Exposes the client item manager through HTTP POST actions. Each action resolves
 * IClientItemManager from the service locator on every call and invokes one manager operation. It
 * then returns the values of the keyed result as an array. The three update actions map each
 * manager result onto the service-model ClientItemUpdateResult, carrying over item id, result type
 * and client item.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using System.Dynamic;
using System.Web;
using Elderen.Data.Contracts.Agent.ClientItems;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.ServiceModel.Models;
using ClientItemUpdateResult = Zendedex.Agent.Common.ServiceModel.Models.ClientItemUpdateResult;

namespace Zendedex.Agent.LocalWeb.Controllers
{
	[Route("api/clientitems")]
	public sealed class ClientItemsController : Controller
	{
		public ClientItemsController()
		{
		}

		[HttpPost]
		[Route("getitemsbytype")]
		public ClientItem[] GetItemsByType(Guid? typeId)
		{
			var itemManager = Elderen.ServiceLocation.Resolve<IClientItemManager>();
			var items = itemManager.GetItemsByType(typeId);
			
			// Only the values of the manager's result are returned, so its keys never reach the
			// caller.
			return items.Values.ToArray();
		}

		[HttpPost]
		[Route("updated")]
		public ClientItemUpdateResult[] UpdateClientItems(Guid categoryId, Guid subCategoryId)
		{
			var itemManager = Elderen.ServiceLocation.Resolve<IClientItemManager>();

			// An empty subCategoryId is handed to the manager as null rather than as Guid.Empty;
			// an omitted query value binds to Guid.Empty and so also arrives as null.
			return itemManager
				.UpdateClientItems(categoryId, subCategoryId == Guid.Empty ? (Guid?)null : subCategoryId)
				.Values
				.Select(r => new ClientItemUpdateResult(r.ItemId, r.ResultType, r.ClientItem))
				.ToArray();
		}

		[HttpPost]
		[Route("updatedunknown")]
		public ClientItemUpdateResult[] UpdateUnknownClientItems()
		{
			var itemManager = Elderen.ServiceLocation.Resolve<IClientItemManager>();
			var results = itemManager.UpdateUnknownClientItems();

			return results.Values.Select(r => new ClientItemUpdateResult(r.ItemId, r.ResultType, r.ClientItem)).ToArray();
		}

		[HttpPost]
		[Route("policiesupdated")]
		public ClientItemUpdateResult[] UpdateApplicablePolicies()
		{
			var itemManager = Elderen.ServiceLocation.Resolve<IClientItemManager>();
			var results = itemManager.UpdateApplicablePolicies();

			return results.Values.Select(r => new ClientItemUpdateResult(r.ItemId, r.ResultType, r.ClientItem)).ToArray();
		}
	}
}
