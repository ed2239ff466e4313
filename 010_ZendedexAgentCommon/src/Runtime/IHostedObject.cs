namespace Zendedex.Agent.Common.Runtime
{
    /// <summary>A part that the agent service starts and stops.</summary>
    public interface IHostedObject
    {
        void Start();

        void Stop();
    }
}
