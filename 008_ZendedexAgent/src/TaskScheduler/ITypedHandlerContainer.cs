namespace Zendedex.Agent.TaskScheduler
{
  /// <summary>
  /// Defines the callbacks for events
  /// </summary>
  public interface ITypedHandlerContainer
  {
    /// <summary>
    /// Method to call for event methods with 1 parameter
    /// </summary>
    /// <param name="obj">The parameter to pass to the method</param>
    void Invoke(object obj);

    /// <summary>
    /// Method to call for event methods with 2 parameters
    /// </summary>
    /// <param name="obj1">The 1st parameter to pass to the method</param>
    /// <param name="obj2">The 2nd parameter to pass to the method</param>
    void Invoke(object obj1, object obj2);
  }
}
