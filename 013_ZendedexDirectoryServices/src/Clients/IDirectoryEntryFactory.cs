using System.Net;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IDirectoryEntryFactory" /> 
    /// </summary>
    public interface IDirectoryEntryFactory
    {
        /// <summary>
        /// The Create
        /// </summary>
        /// <param name="path">The path<see cref="string"/></param>
        /// <param name="userName">The userName<see cref="string"/></param>
        /// <param name="password">The password<see cref="string"/></param>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        IDirectoryEntry Create(string path, string userName, string password);

        /// <summary>
        /// The Create
        /// </summary>
        /// <param name="entry">The entry<see cref="System.DirectoryServices.DirectoryEntry"/></param>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        IDirectoryEntry Create(System.DirectoryServices.DirectoryEntry entry);

        /// <summary>
        /// The CreateFactory2
        /// </summary>
        /// <param name="dnsName">The dnsName<see cref="string"/></param>
        /// <param name="userName">The userName<see cref="string"/></param>
        /// <param name="password">The password<see cref="string"/></param>
        /// <param name="directoryPartnerDnsName">The directoryPartnerDnsName<see cref="string"/></param>
        /// <param name="useLdaps">The useLdaps<see cref="bool?"/></param>
        /// <returns>The <see cref="IDirectoryEntryFactory2"/></returns>
        IDirectoryEntryFactory2 CreateFactory2(string dnsName, string userName, string password, string directoryPartnerDnsName,
            bool? useLdaps = default(bool?));

        /// <summary>
        /// The GetFactory2
        /// </summary>
        /// <param name="dnsName">The dnsName<see cref="string"/></param>
        /// <param name="credential">The credential<see cref="NetworkCredential"/></param>
        /// <param name="directoryPartnerDnsName">The directoryPartnerDnsName<see cref="string"/></param>
        /// <param name="useLdaps">The useLdaps<see cref="bool?"/></param>
        /// <returns>The <see cref="IDirectoryEntryFactory2"/></returns>
        IDirectoryEntryFactory2 GetFactory2(string dnsName, NetworkCredential credential, string directoryPartnerDnsName,
            bool? useLdaps = default(bool?));

        /// <summary>
        /// The FindDirectoryPartnerDistinguishedName
        /// </summary>
        /// <param name="dnsName">The dnsName<see cref="string"/></param>
        /// <param name="userName">The userName<see cref="string"/></param>
        /// <param name="password">The password<see cref="string"/></param>
        /// <returns>The <see cref="string"/></returns>
        string FindDirectoryPartnerDistinguishedName(string dnsName, string userName, string password);
    }
}
