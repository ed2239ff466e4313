using System;
using System.Collections.Generic;
using System.DirectoryServices;
using Zendedex.DirectoryServices.Logging;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IDirectorySearcherFactory" /> 
    /// </summary>
    public interface IDirectorySearcherFactory
    {
        /// <summary>
        /// The CreateEntrySearcher
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <param name="searchRoot">The searchRoot<see cref="IDirectoryEntry"/></param>
        /// <param name="ownsSearchRoot">The ownsSearchRoot<see cref="bool"/></param>
        /// <returns>The <see cref="IDirectorySearcher"/></returns>
        IDirectorySearcher CreateEntrySearcher(string propertyName,
            IDirectoryEntry searchRoot, bool ownsSearchRoot);

        /// <summary>
        /// The CreateSearcher
        /// </summary>
        /// <param name="searchRoot">The searchRoot<see cref="IDirectoryEntry"/></param>
        /// <param name="ownsSearchRoot">The ownsSearchRoot<see cref="bool"/></param>
        /// <param name="query">The query<see cref="string"/></param>
        /// <param name="pageSize">The pageSize<see cref="int?"/></param>
        /// <param name="searchScope">The searchScope<see cref="SearchScope?"/></param>
        /// <param name="propertiesToLoad">The propertiesToLoad<see cref="IEnumerable{string}"/></param>
        /// <param name="domain">The domain<see cref="IDirectoryEntry"/></param>
        /// <param name="lastUsn">The lastUsn<see cref="long?"/></param>
        /// <param name="lastInvocationId">The lastInvocationId<see cref="Guid?"/></param>
        /// <returns>The <see cref="IDirectorySearcher"/></returns>
        IDirectorySearcher CreateSearcher(IDirectoryEntry searchRoot,
            bool ownsSearchRoot,
            string query,
            int? pageSize = default(int?),
            SearchScope? searchScope = default(SearchScope?),
            IEnumerable<string> propertiesToLoad = null,
            IDirectoryEntry domain = null,
            long? lastUsn = default(long?),
            Guid? lastInvocationId = default(Guid?)
            );

        /// <summary>
        /// The CreateSearcher
        /// </summary>
        /// <param name="factory">The factory<see cref="IDirectoryEntryFactory2"/></param>
        /// <param name="query">The query<see cref="string"/></param>
        /// <param name="searchRootDistinguishedName">The searchRootDistinguishedName<see cref="string"/></param>
        /// <param name="searchConfiguration">The searchConfiguration<see cref="bool?"/></param>
        /// <param name="pageSize">The pageSize<see cref="int?"/></param>
        /// <param name="searchScope">The searchScope<see cref="SearchScope?"/></param>
        /// <param name="propertiesToLoad">The propertiesToLoad<see cref="IEnumerable{string}"/></param>
        /// <param name="lastUsn">The lastUsn<see cref="long?"/></param>
        /// <param name="lastInvocationId">The lastInvocationId<see cref="Guid?"/></param>
        /// <returns>The <see cref="IDirectorySearcher"/></returns>
        IDirectorySearcher CreateSearcher(IDirectoryEntryFactory2 factory,
            string query,
            string searchRootDistinguishedName,
            bool? searchConfiguration,
            int? pageSize = default(int?),
            SearchScope? searchScope = default(SearchScope?),
            IEnumerable<string> propertiesToLoad = null,
            long? lastUsn = default(long?),
            Guid? lastInvocationId = default(Guid?));

        /// <summary>
        /// The CreateSearcher
        /// </summary>
        /// <param name="factory">The factory<see cref="IDirectoryEntryFactory2"/></param>
        /// <param name="query">The query<see cref="string"/></param>
        /// <param name="searchConfiguration">The searchConfiguration<see cref="bool?"/></param>
        /// <param name="pageSize">The pageSize<see cref="int?"/></param>
        /// <param name="searchScope">The searchScope<see cref="SearchScope?"/></param>
        /// <param name="propertiesToLoad">The propertiesToLoad<see cref="IEnumerable{string}"/></param>
        /// <param name="lastUsn">The lastUsn<see cref="long?"/></param>
        /// <param name="lastInvocationId">The lastInvocationId<see cref="Guid?"/></param>
        /// <returns>The <see cref="IDirectorySearcher"/></returns>
        IDirectorySearcher CreateSearcher(IDirectoryEntryFactory2 factory,
            string query,
            bool? searchConfiguration,
            int? pageSize = default(int?),
            SearchScope? searchScope = default(SearchScope?),
            IEnumerable<string> propertiesToLoad = null,
            long? lastUsn = default(long?),
            Guid? lastInvocationId = default(Guid?));

        /// <summary>
        /// The FindDirectoryPartners
        /// </summary>
        /// <param name="factory">The factory<see cref="IDirectoryEntryFactory2"/></param>
        /// <returns>The <see cref="IDirectorySearcher"/></returns>
        IDirectorySearcher FindDirectoryPartners(IDirectoryEntryFactory2 factory);
        /// <summary>
        /// The FindNetbiosName
        /// </summary>
        /// <param name="factory">The factory<see cref="IDirectoryEntryFactory2"/></param>
        /// <param name="dnsName">The dnsName<see cref="string"/></param>
        /// <returns>The <see cref="string"/></returns>
        string FindNetbiosName(IDirectoryEntryFactory2 factory, string dnsName);

        /// <summary>
        /// The FindNetbiosName
        /// </summary>
        /// <param name="factory">The factory<see cref="IDirectoryEntryFactory2"/></param>
        /// <returns>The <see cref="string"/></returns>
        string FindNetbiosName(IDirectoryEntryFactory2 factory);
    }
}
