namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IDirectoryEntryBindException" /> 
    /// </summary>
    public interface IDirectoryEntryBindException
    {
        /// <summary>
        /// The Path
        /// </summary>
        string Path { get; }
    }
}
