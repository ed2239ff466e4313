/*
 * Offers one GET endpoint, api/events/CheckEvents, that forwards to the injected ILocalControl and
 * returns its boolean unchanged.
 */
using Microsoft.AspNetCore.Mvc;
using System.Dynamic;
using System.Web;
using Zendedex.Agent.Common.Agents;

namespace Zendedex.Agent.LocalWeb.Controllers
{
	[Route("api/events")]
	public class EventsController : Controller
	{
		private readonly ILocalControl _localControl;

		public EventsController(ILocalControl localControl)
		{
			_localControl = localControl;
		}
		[HttpGet]
		[Route("CheckEvents")]
		public bool CheckEvents()
		{
			return _localControl.CheckEvents();
		}

	}
}
