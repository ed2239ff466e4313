/*
 * Start and Stop control for the agent service itself.
 */
namespace Zendedex.Agent.Common.Service
{
    public interface IAgentService
    {
        void Start();

        void Stop();
    }
}
