namespace Zendedex.Agent.TaskExecution
{
  /// <summary>
  /// Interface that defines the configuration for the Task Execution Engine.
  /// </summary>
  public interface ITaskExecutionEngineConfiguration
  {
    /// <summary>
    /// Gets the time to wait before checking  the secret server for new tasks.
    /// </summary>
    int ServerPollIntervalMs { get; }
  }
}
