/*
 * Lists task execution instance statuses through a single GET on api/tasks, returning whatever the
 * injected ILocalControl's GetTaskInstances yields, with no filtering or paging.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using System.Dynamic;
using System.Web;
using Elderen.Data.Contracts.Agent;
using Zendedex.Agent.Common.Agents;

namespace Zendedex.Agent.LocalWeb.Controllers
{
	[Route("api/tasks")]
	public class TasksController : Controller
	{
		private readonly ILocalControl _localControl;

		public TasksController(ILocalControl localControl)
		{
			_localControl = localControl;
		}

		[HttpGet]
		public IEnumerable<TaskExecutionInstanceStatus> Get()
		{
			return _localControl.GetTaskInstances();
		}

	}
}
