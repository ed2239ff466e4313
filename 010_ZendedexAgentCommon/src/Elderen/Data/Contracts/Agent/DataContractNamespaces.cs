namespace Elderen.Data.Contracts.Agent
{
    /// <summary>
    /// The one XML namespace of the agent's data and service contracts (the same one the
    /// Elderen.TaskScheduler triggers use).
    /// </summary>
    public static class DataContractNamespaces
    {
        public const string Agent = "http://schemas.zendedex.com/agent/2017";
    }
}
