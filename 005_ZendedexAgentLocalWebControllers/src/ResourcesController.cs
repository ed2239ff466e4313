/*
 * Lists discoverable resources from the injected ILocalControl and resolves a resource described
 * in a request into an id.
 */
using Elderen.Data.Contracts.Agent.ResourceDiscovery;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.LocalWeb.Models;

namespace Zendedex.Agent.LocalWeb.Controllers
{
	[Route("api/resources")]
	public class ResourcesController : Controller
	{
		private readonly ILocalControl _localControl;

		public ResourcesController(ILocalControl localControl)
		{
			_localControl = localControl;
		}

		[HttpGet]
		public IEnumerable<DiscoverableResources> Get()
		{
			return _localControl.GetDiscoverableResources();
		}

		/// <summary>
		/// Resolve is a GET that reads its request from the body. A null id from ResolveResource
		/// becomes 404, and any other value becomes 200 carrying that id.
		/// </summary>
		[HttpGet("Resolve")]
		public IActionResult Resolve([FromBody] ResolveResourceRequest req)
		{
			var id = _localControl.ResolveResource(req.ResourceTypeId, req.ResourceTypeKeyId, req.KeyValues, req.MatchDerivedTypes,
						req.CreateResource, req.NewResourceName, req.NewResourceDescription);

			if (!id.HasValue)
				return NotFound();
				
			return Ok(id.Value);
		}

	}
}
