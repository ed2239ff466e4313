namespace Zendedex.Agent.Common.Runtime
{
    public interface IAgentHosted
    {
        void Start();

        void RequestStop();

        void Stop(int timeoutMs);
    }

    /// <summary>Named exports of this type are created and started by the agent service.</summary>
    public interface IAgentHostedFactory
    {
        IAgentHosted Create();
    }
}
