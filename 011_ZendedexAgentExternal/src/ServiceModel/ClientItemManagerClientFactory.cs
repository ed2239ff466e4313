/*
 * Creates client item manager clients bound to the clientitems path of the local service base
 * address, using the shared secret from the base factory configuration.
 */
using System;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.ServiceModel;

namespace Zendedex.Agent.External.ServiceModel
{
  /// <summary>
  /// Query manager client factory.
  /// </summary>
  [Export(typeof(IAgentServiceClientFactory<IClientItemManager>))]
  public sealed class ClientItemManagerClientFactory : AgentServiceClientFactoryBase, IAgentServiceClientFactory<IClientItemManager>
  {
    #region Constructors

    public ClientItemManagerClientFactory(ILocalConfigurationManager localConfig) : base(localConfig)
    {
    }

    #endregion

    #region IAgentServiceClientFactory<IClientItemManager>

    public IClientItemManager CreateClient()
    {
      // The trailing slash makes appended operations such as policiesupdated resolve to
      // .../api/clientitems/policiesupdated.
      return new ClientItemManagerClient(new Uri(this.BaseServiceUri, "clientitems/"), this.SharedSecret);
    }

    #endregion
  }
}
