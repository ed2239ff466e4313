/*
 * Hands due-schedule notifications to a schedule processor client; neither overload keeps state,
 * and each resolves the client factory from the service locator and creates a new client per call.
 */
namespace Zendedex.Agent.External.Scheduling
{
	using System;
	using Elderen;
	using Elderen.Data.Contracts.Agent.ClientItems;
	using Elderen.Diagnostics;
	using Zendedex.Agent.Common.Agents;
	using Zendedex.Agent.Common.Runtime;
	using Zendedex.Agent.Common.ServiceModel;
	using Zendedex.Agent.Common.TaskScheduler;

	[Export(typeof(IScheduleProcessor))]
	public sealed class ScheduleProcessor : IScheduleProcessor
	{
		public void ProcessScheduleDue(RemoteScheduledClientCommandContract contract, bool recordRun)
		{
			// A fresh client per call means nothing is cached between schedules.
			var client = ServiceLocation.Resolve<IAgentServiceClientFactory<IScheduleProcessor>>().CreateClient();
			client.ProcessScheduleDue(contract, recordRun);
		}

		public void ProcessScheduleDue(Guid scheduleId, bool recordRun)
		{
			var client = ServiceLocation.Resolve<IAgentServiceClientFactory<IScheduleProcessor>>().CreateClient();
			client.ProcessScheduleDue(scheduleId, recordRun);
		}
	}
}
