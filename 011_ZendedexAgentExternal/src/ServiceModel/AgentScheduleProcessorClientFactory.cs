using System;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.ServiceModel;
using Zendedex.Agent.Common.TaskScheduler;

namespace Zendedex.Agent.External.ServiceModel
{
	/// <summary>
	/// The task scheduler client factory.
	/// </summary>
	[Export(typeof(IAgentServiceClientFactory<IScheduleProcessor>))]
	public sealed class AgentScheduleProcessorClientFactory : AgentServiceClientFactoryBase, IAgentServiceClientFactory<IScheduleProcessor>
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="AgentScheduleProcessorClientFactory"/> class.
		/// </summary>
		public AgentScheduleProcessorClientFactory(ILocalConfigurationManager localConfig)
			: base(localConfig)
		{
		}

		#endregion

		#region IAgentServiceClientFactory<IScheduleProcessor> members

		/// <summary>
		/// Creates an instance of a client.
		/// </summary>
		/// <returns>An instance of client of the required type.</returns>
		public IScheduleProcessor CreateClient() => new AgentScheduleProcessorClient(new Uri(BaseServiceUri, "scheduleprocessor"), SharedSecret);
		
		#endregion
	}
}
