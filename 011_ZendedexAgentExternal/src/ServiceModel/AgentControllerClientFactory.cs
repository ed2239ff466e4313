/*
 * Builds agent controller clients that point at the registrations path under the local service
 * base address, passing along the shared secret read by the base factory.
 */
namespace Zendedex.Agent.External.ServiceModel
{
	using System;
	using Zendedex.Agent.Common.Agents;
	using Zendedex.Agent.Common.Configuration;
	using Zendedex.Agent.Common.Runtime;
	using Zendedex.Agent.Common.ServiceModel;

	/// <summary>
	/// The agent controller client factory.
	/// </summary>
	[Export(typeof(IAgentServiceClientFactory<IAgentController>))]
	public sealed class AgentControllerClientFactory : AgentServiceClientFactoryBase, IAgentServiceClientFactory<IAgentController>
	{
		#region Constructor

		public AgentControllerClientFactory(ILocalConfigurationManager localConfig)
			: base(localConfig)
		{
		}

		#endregion

		#region IAgentServiceClientFactory<IAgentController> members

		IAgentController IAgentServiceClientFactory<IAgentController>.CreateClient() => new AgentControllerClient(new Uri(this.BaseServiceUri, "registrations/"), this.SharedSecret);
		
		#endregion
	}
}
