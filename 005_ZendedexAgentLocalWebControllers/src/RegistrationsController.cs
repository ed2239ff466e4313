/*
 * Maps three GET endpoints under api/registrations onto the injected ILocalControl: reading the
 * registration URL, asking whether registration has happened, and triggering Register.
 */
using Microsoft.AspNetCore.Mvc;
using System.Dynamic;
using System.Web;
using Zendedex.Agent.Common.Agents;

namespace Zendedex.Agent.LocalWeb.Controllers
{
	[Route("api/registrations")]
	public class RegistrationsController : Controller
	{
		private readonly ILocalControl _localControl;

		public RegistrationsController(ILocalControl localControl)
		{
			_localControl = localControl;
		}

		[HttpGet]
		[Route("RegistrationUrl")]
		public string GetRegistrationUrl()
		{
			return _localControl.GetRegistrationUrl();
		}

		[HttpGet]
		[Route("IsRegistered")]
		public bool IsRegistered()
		{
			return _localControl.IsRegistered();
		}

		/// <summary>
		/// Register is a GET with no body in its response, so the caller learns only the status
		/// code.
		/// </summary>
		[HttpGet]
		[Route("Register")]
		public void Register()
		{
			_localControl.Register();
		}
	}
}
