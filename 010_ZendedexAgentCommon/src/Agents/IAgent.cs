/*
 * A named agent with Start and Stop; AgentBase implements it.
 */
namespace Zendedex.Agent.Common.Agents
{
    public interface IAgent
    {
        string Name { get; }

        void Start();

        void Stop();
    }
}
