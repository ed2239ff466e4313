/*
 * Implements IPolicyManager with no state and only a parameterless constructor.
 */
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Policies;

namespace Zendedex.Agent.Policies
{
    public sealed class PolicyManager : IPolicyManager
    {
        public PolicyManager()
        {
        }
    }
}
