/*
 * Reads the local web configuration once at construction and derives the base service address and
 * shared secret that concrete factories pass to each client they create.
 */
namespace Zendedex.Agent.External.ServiceModel
{
	using System;
	using Zendedex.Agent.Common.Configuration;
	using Zendedex.Agent.Common.Exceptions;
	
	/// <summary>
	/// The base class for TMS agent service client factories.  It handles setup of the necessary TMS agent header.
	/// </summary>
	public abstract class AgentServiceClientFactoryBase
	{
		#region Private fields

		private string _sharedSecret;

		private Uri _baseServiceUri;

		#endregion

		#region Constructors

		protected AgentServiceClientFactoryBase(ILocalConfigurationManager localConfig)
		{
			if (localConfig == null) throw new ArgumentNullException(nameof(localConfig));

			var config = localConfig.GetConfiguration("localwebconfig");

			if (config == null)
			{
				throw new ConfigurationException("Unable to find agentconfig from local configuration");
			}

			// When the port entry is absent or unreadable as a ushort, port 59555 is used.
			if (config == null || !config.TryGetValue("tmsLocalWebPort", out ushort servicePort)) servicePort = 59555;

			// A missing or empty shared secret stops construction, since the clients send it as a
			// request header.
			if (!config.TryGetValue("tmsLocalWebShared", out _sharedSecret) || string.IsNullOrEmpty(_sharedSecret)) throw new ConfigurationException("There is no value for tmsLocalWebShared in localwebconfig");

			_baseServiceUri = new Uri(string.Format("https://localhost:{0}/api/", servicePort), UriKind.Absolute);
		}

		#endregion

		#region Protected properties

		protected Uri BaseServiceUri => _baseServiceUri;
		protected string SharedSecret => _sharedSecret;

		#endregion
	}
}
