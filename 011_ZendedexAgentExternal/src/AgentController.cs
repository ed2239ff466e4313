/*
 * Forwards agent registration queries and requests to one client created from an injected or
 * service-located factory, so callers use the controller while the remote calls go through that
 * client.
 */
namespace Zendedex.Agent.External
{
	using System;
	using Zendedex.Agent.Common.Agents;
	using Zendedex.Agent.Common.Runtime;
	using Zendedex.Agent.Common.ServiceModel;

	/// <summary>
	/// The agent controller.
	/// </summary>
	[Export(typeof(IAgentController))]
	public sealed class AgentController : IAgentController
	{
		private IAgentServiceClientFactory<IAgentController> _factory;
		private IAgentController _client;

		#region Constructor

		public AgentController(IAgentServiceClientFactory<IAgentController> factory)
		{
			// A null factory argument falls back to resolving one from the service locator.
			this._factory = (factory ?? Elderen.ServiceLocation.Resolve<IAgentServiceClientFactory<IAgentController>>());
			this._client = this._factory.CreateClient();
		}

		#endregion

		#region IAgentController members

		public bool IsRegistered => this._client.IsRegistered;

		public event EventHandler<RegisteredEventArgs> Registered;

		public void Register() => this._client.Register();

		#endregion
	}
}
