namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IDirectoryEntryFactory2" /> 
    /// </summary>
    public interface IDirectoryEntryFactory2
    {
        /// <summary>
        /// The DnsName
        /// </summary>
        string DnsName { get; }

        /// <summary>
        /// The BasePath
        /// </summary>
        string BasePath { get; }

        /// <summary>
        /// The Create
        /// </summary>
        /// <param name="distinguishedName">The distinguishedName<see cref="string"/></param>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        IDirectoryEntry Create(string distinguishedName);

        /// <summary>
        /// The CreateDomain
        /// </summary>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        IDirectoryEntry CreateDomain();

        /// <summary>
        /// The CreateRootDSE
        /// </summary>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        IDirectoryEntry CreateRootDSE();
    }
}
