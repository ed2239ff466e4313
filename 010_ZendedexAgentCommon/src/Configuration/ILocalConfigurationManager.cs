namespace Zendedex.Agent.Common.Configuration
{
    /// <summary>
    /// The agent's local settings, one named configuration per file.
    /// </summary>
    public interface ILocalConfigurationManager
    {
        /// <summary>The configuration named <paramref name="name"/>, or null when it does not exist.</summary>
        IConfiguration GetConfiguration(string name);

        /// <summary>
        /// The configuration named <paramref name="name"/>; when it does not exist it is created if
        /// <paramref name="create"/> is true, and null is returned otherwise.
        /// </summary>
        IConfiguration GetConfiguration(string name, bool create);
    }
}
