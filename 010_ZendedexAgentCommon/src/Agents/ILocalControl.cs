namespace Zendedex.Agent.Common.Agents
{
    /// <summary>What the local web API asks of the running agent.</summary>
    public interface ILocalControl
    {
        bool IsRegistered();

        string GetRegistrationUrl();
    }
}
