/*
 * Create returns an IAgentRegistration2 from the Elderen agent service contracts.
 */
using Elderen.Data.Contracts.Agent.Services;

namespace Zendedex.Agent.Common.ServiceModel
{
    public interface IAgentRegistrationFactory
    {
        IAgentRegistration2 Create();
    }
}
