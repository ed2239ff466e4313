namespace Zendedex.Agent.Common.Configuration
{
    /// <summary>
    /// A configuration value that was found.
    /// </summary>
    public interface IConfigurationRef<T>
    {
        T Value { get; }
    }
}
