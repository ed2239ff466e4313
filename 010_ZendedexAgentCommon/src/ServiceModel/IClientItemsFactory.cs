/*
 * Create returns an IClientItems2 from the Elderen agent service contracts.
 */
using Elderen.Data.Contracts.Agent.Services;

namespace Zendedex.Agent.Common.ServiceModel
{
    public interface IClientItemsFactory
    {
        IClientItems2 Create();
    }
}
