/*
 * Adds to the directory services agent contract a run method that takes an agent controller.
 */
using Elderen.Agent;

namespace Zendedex.Agent.DirectoryServices
{
    public interface IDirectoryServicesAgent2 : IDirectoryServicesAgent
    {
        void OnRun(IAgentController controller);
    }
}
