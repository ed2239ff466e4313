namespace Zendedex.Agent.Common.Database
{
    /// <summary>
    /// Opens the client-item database of the platform the agent is registered with.
    /// </summary>
    public interface IClientItemDatabaseFactory
    {
        IClientItemDatabase Create();
    }
}
