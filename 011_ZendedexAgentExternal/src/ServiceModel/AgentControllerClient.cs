/*
 * Implements the agent controller over HTTP, mapping each member to a GET request relative to the
 * service URI.
 */
namespace Zendedex.Agent.External.ServiceModel
{
	using System;
	using Zendedex.Agent.Common.Agents;
	
	/// <summary>
	/// The agent controller client.
	/// </summary>
	public sealed class AgentControllerClient : AgentServiceClientBase, IAgentController
	{
		#region Constructor

		public AgentControllerClient(Uri serviceUri, string sharedSecret)
			: base(serviceUri, sharedSecret)
		{
		}

		#endregion

		#region IAgentController members

		public bool IsRegistered => InvokeGet<bool>("IsRegistered");

		public event EventHandler<RegisteredEventArgs> Registered;

		/// <summary>
		/// Register is sent as a GET and its JSON reply is discarded.
		/// </summary>
		public void Register() => InvokeGet<object>("Register");
		
		#endregion
	}
}
