/*
 * Accepts a POST to api/scheduleprocessor with scheduleId and recordRun taken from the query
 * string. It hands them to IScheduleProcessor.ProcessScheduleDue on a background task.
 */
using System;
using System.Threading.Tasks;
using Elderen;
using Elderen.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using System.Dynamic;
using System.Web;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.TaskScheduler;

namespace Zendedex.Agent.LocalWeb.Controllers
{
	[Route("api/scheduleprocessor")]
	public class ScheduleController : Controller
	{
		public ScheduleController()
		{
		}

		[HttpPost]
		[Route("")]
		public void ScheduleProcessor([FromQuery]Guid scheduleId, [FromQuery]bool recordRun)
		{
			//Don't block the request until all schedules are processed
			Task.Factory.StartNew(() =>
			{
				// The request may already have completed when this runs, so any exception is
				// logged with the schedule id here instead of reaching the caller.
				try
				{
					var processor = ServiceLocation.Resolve<IScheduleProcessor>();
					processor.ProcessScheduleDue(scheduleId, recordRun);
				}
				catch (Exception ex)
				{
					Logger.Exception(ex, "Error processing scheduled item {0}", scheduleId);
				}
			});
		}
	}
}
