using System.Collections;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Dynamic;
using System.Web;
using Zendedex.Agent.Common.Agents;

namespace Zendedex.Agent.LocalWeb.Controllers
{
	/// <summary>
	/// Applicable policies as reported by the local control.
	/// </summary>
	[Route("api/policies")]
	public class PoliciesController : Controller
	{
		private readonly ILocalControl _localControl;

		public PoliciesController(ILocalControl localControl)
		{
			_localControl = localControl;
		}

		[HttpGet]
		public IEnumerable<ApplicablePolicy> Get()
		{
			return _localControl.GetApplicablePolicies();
		}

		/// <summary>
		/// This GET starts a registration, which refreshes the applicable policies from the server,
		/// and returns nothing to the caller.
		/// </summary>
		[HttpGet]
		[Route("UpdateApplicablePolicies")]
		public void UpdateApplicablePolicies()
		{
			_localControl.Register();
		}

	}
}
