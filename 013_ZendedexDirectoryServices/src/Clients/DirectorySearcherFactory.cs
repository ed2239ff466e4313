/*
 * Builds wrapped directory searchers over System.DirectoryServices and answers two lookups: the
 * domain controllers of a domain and a domain's NetBIOS name. The core CreateSearcher overload
 * configures a native searcher from an entry and wraps it; the factory-based overload first reads
 * the server's rootDSE to pick a search root, take the current update sequence number and
 * invocation ID, and narrow the filter for incremental reads. CreateEntrySearcher is handed to
 * every wrapped searcher, so results can later read one attribute of their own entry in ranges.
 * Entries created here are owned by the returned searcher and disposed with it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using Zendedex.DirectoryServices.Converters;
using Zendedex.DirectoryServices.Logging;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="DirectorySearcherFactory" /> 
    /// </summary>
    public class DirectorySearcherFactory : IDirectorySearcherFactory
    {
        /// <summary>
        /// Defines the _logAction
        /// </summary>
        protected readonly LogDelegate _logAction;

        /// <summary>
        /// Defines the _converters
        /// </summary>
        protected readonly IDirectoryObjectPropertyConverterProvider _converters;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectorySearcherFactory"/> class.
        /// </summary>
        /// <param name="logAction">The logAction<see cref="LogDelegate"/></param>
        /// <param name="converters">The converters<see cref="IDirectoryObjectPropertyConverterProvider"/></param>
        public DirectorySearcherFactory(LogDelegate logAction, IDirectoryObjectPropertyConverterProvider converters)
        {
            _logAction = logAction ?? throw new ArgumentNullException(nameof(logAction));
            _converters = converters ?? throw new ArgumentNullException(nameof(converters));
        }

        /// <summary>
        /// The CreateEntrySearcher
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <param name="searchRoot">The searchRoot<see cref="IDirectoryEntry"/></param>
        /// <param name="ownsSearchRoot">The ownsSearchRoot<see cref="bool"/></param>
        /// <returns>The <see cref="IDirectorySearcher"/></returns>
        public IDirectorySearcher CreateEntrySearcher(string propertyName, IDirectoryEntry searchRoot, bool ownsSearchRoot)
        {
            // Single-attribute searcher used by paged property reads: it matches any object and
            // loads only the requested, possibly ranged, attribute name.
            return CreateSearcher(searchRoot, ownsSearchRoot, query: "(objectClass=*)", propertiesToLoad: new[] { propertyName });
        }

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
        public IDirectorySearcher CreateSearcher(IDirectoryEntry searchRoot,
            bool ownsSearchRoot,
            string query,
            int? pageSize = default(int?),
            SearchScope? searchScope = default(SearchScope?),
            IEnumerable<string> propertiesToLoad = null,
            IDirectoryEntry domain = null,
            long? lastUsn = default(long?),
            Guid? lastInvocationId = default(Guid?))
        {
            // The wrapper's NativeObject must be a System.DirectoryServices.DirectoryEntry, or
            // this cast throws InvalidCastException.
            var inner = new System.DirectoryServices.DirectorySearcher
            {
                Filter = query,
                SearchRoot = (System.DirectoryServices.DirectoryEntry)searchRoot.NativeObject,
            };
            // With no scope given, the native searcher keeps its own default scope.
            if (searchScope != null)
            {
                inner.SearchScope = searchScope.Value;
            }
            // A case-insensitive set drops duplicate names before they are sent; for example "cn",
            // "CN", "mail" loads two attributes, keeping the first spelling "cn". A null list
            // loads no named attributes.
            var properties = propertiesToLoad != null
                ? new HashSet<string>(propertiesToLoad, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            inner.PropertiesToLoad.AddRange(properties.ToArray());
            // PageSize stays at the native default unless a value is passed.
            if (pageSize != null)
            {
                inner.PageSize = pageSize.Value;
            }
            // Passing CreateEntrySearcher lets every result this searcher yields build its own
            // range searcher later; lastUsn and lastInvocationId become the searcher's
            // UsnAtCreation and InvocationIdAtCreation.
            return new DirectorySearcher(inner, ownsSearchRoot, CreateEntrySearcher, domain, lastUsn, lastInvocationId);
        }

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
        public IDirectorySearcher CreateSearcher(IDirectoryEntryFactory2 factory, string query, string searchRootDistinguishedName, bool? searchConfiguration, int? pageSize = default(int?), SearchScope? searchScope = default(SearchScope?), IEnumerable<string> propertiesToLoad = null,
            long? lastUsn = default(long?), Guid? lastInvocationId = default(Guid?))
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
            // rootDSE is only read here and is disposed before the searcher is returned; the
            // entries the searcher needs are created separately below.
            using (var rootEntry = factory.CreateRootDSE())
            {
                // The domain's distinguished name is derived from the factory's DNS name and is
                // both the default search root and the Domain entry.
                var distinguishedName = NameUtils.GetDistinguishedNameFromDns(factory.DnsName);
                if (searchConfiguration == true)
                {
                    // Asking for the configuration partition and an explicit root at once is
                    // rejected rather than letting one silently win.
                    if (!string.IsNullOrWhiteSpace(searchRootDistinguishedName))
                    {
                        throw new ArgumentException("Cannot specify both searchConfiguration = true and a searchRootDistinguishedName.");
                    }
                    // If rootDSE lacks the value, the empty default falls through to the next
                    // check and the search runs against the domain root instead.
                    searchRootDistinguishedName = rootEntry.Properties.TryGetValue("ConfigurationNamingContext", string.Empty);
                }
                if (string.IsNullOrWhiteSpace(searchRootDistinguishedName))
                {
                    searchRootDistinguishedName = distinguishedName;
                }
                Guid? invocationId = default(Guid?);
                // The committed USN is read now, before the search, so a caller can store it and
                // pass it back as lastUsn next time; a missing value becomes 0, and a value
                // Convert.ToInt64 cannot handle throws.
                var highestCommittedUsn = rootEntry.Properties["highestCommittedUSN"];
                var usn = (long?)(highestCommittedUsn != null && highestCommittedUsn.Value != null
                    ? Convert.ToInt64(highestCommittedUsn.Value)
                    : 0);
                // The invocation ID lives on the server's service object, whose name rootDSE
                // supplies; without that name invocationId stays null.
                var dsServiceName = rootEntry.Properties.TryGetValue("dsServiceName", string.Empty);
                if (!string.IsNullOrWhiteSpace(dsServiceName))
                {
                    using (var dsServiceEntry = factory.Create(dsServiceName))
                    {
                        invocationId = dsServiceEntry.Properties.TryGetValue<Guid?>("invocationId", default(Guid?));
                    }
                }
                // Incremental filtering needs a positive lastUsn and a lastInvocationId; otherwise
                // the query is used unchanged and nothing is logged.
                if (lastUsn != null
                    && lastUsn.Value > 0
                    && lastInvocationId != null)
                {
                    // A USN is only comparable with one taken from the same invocation ID, so a
                    // mismatch or a null current ID forces a full search.
                    if (invocationId != null
                        && invocationId.Value == lastInvocationId.Value)
                    {
                        // For example query "(objectClass=user)" with lastUsn 5000 becomes
                        // "(&(objectClass=user)(uSNChanged>=5000))".
                        query = $"(&{query}(uSNChanged>={lastUsn.Value}))";
                    }
                    else
                    {
                        // The full search proceeds with the original query; the warning only
                        // records why.
                        _logAction(TraceEventType.Warning, $"Doing full sync because invocation ID has changed from \"{lastInvocationId.Value}\" to \"{invocationId}\".", null);
                    }
                }
                // Both entries are handed to the searcher: ownsSearchRoot true makes it dispose
                // searchEntry, and it disposes Domain as well, so callers must dispose the
                // searcher.
                var searchEntry = factory.Create(searchRootDistinguishedName);
                var searchDomain = factory.Create(distinguishedName);
                // The values passed as lastUsn and lastInvocationId are the ones just read from
                // the server, not the caller's, so the searcher reports the server state at
                // creation.
                return CreateSearcher(searchEntry, true, query, pageSize, searchScope, propertiesToLoad, domain: searchDomain, lastUsn: usn, lastInvocationId: invocationId);
            }
        }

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
        public IDirectorySearcher CreateSearcher(IDirectoryEntryFactory2 factory, string query, bool? searchConfiguration, int? pageSize = default(int?), SearchScope? searchScope = default(SearchScope?), IEnumerable<string> propertiesToLoad = null,
            long? lastUsn = default(long?), Guid? lastInvocationId = default(Guid?))
        {
            // Same as the overload above with no explicit search root, so the root is the
            // configuration partition or the domain.
            return CreateSearcher(factory, query, null, searchConfiguration, pageSize, searchScope, propertiesToLoad, lastUsn, lastInvocationId);
        }
        /// <summary>
        /// The FindDirectoryPartners
        /// </summary>
        /// <param name="factory">The factory<see cref="IDirectoryEntryFactory2"/></param>
        /// <returns>The <see cref="IDirectorySearcher"/></returns>
        public IDirectorySearcher FindDirectoryPartners(IDirectoryEntryFactory2 factory)
        {
            var distinguishedName = NameUtils.GetDistinguishedNameFromDns(factory.DnsName);
            // Searches under the Domain Controllers container of the factory's domain with a fixed
            // filter, pages of 50 and subtree scope; no domain, USN or invocation ID is attached,
            // so those properties of the returned searcher are null.
            return CreateSearcher(factory.Create("OU=Domain Controllers," + distinguishedName), true, query: "(&(objectCategory=computer)(userAccountControl:1.2.840.113556.1.4.803:=8192))", pageSize: 50, searchScope: SearchScope.Subtree);
        }
        /// <summary>
        /// The FindNetbiosName
        /// </summary>
        /// <param name="factory">The factory<see cref="IDirectoryEntryFactory2"/></param>
        /// <param name="dnsName">The dnsName<see cref="string"/></param>
        /// <returns>The <see cref="string"/></returns>
        public string FindNetbiosName(IDirectoryEntryFactory2 factory, string dnsName)
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }
            if (string.IsNullOrEmpty(dnsName))
            {
                throw new ArgumentException($"{nameof(dnsName)} cannot be null or empty", nameof(dnsName));
            }
            var netbiosName = string.Empty;
            using (var rootEntry = factory.CreateRootDSE())
            {
                // Cross-reference objects that carry NetBIOS names sit in the Partitions container
                // of the configuration partition.
                var configurationNamingContext = rootEntry.Properties.TryGetValue("configurationNamingContext", string.Empty);
                var partitionsPath = "CN=Partitions," + configurationNamingContext;
                using (var partitionsEntry = factory.Create(partitionsPath))
                {
                    // dnsName is escaped so that characters such as "*" or "(" match literally
                    // instead of changing the filter.
                    var query = "(&(objectCategory=crossRef)(dnsRoot=" + EscapeFilterValue(dnsName) + ")(nETBIOSName=*))";
                    var list = new List<(string dnsRoot, string netBios)>();
                    // ownsSearchRoot is false because the enclosing using already disposes
                    // partitionsEntry.
                    using (var searcher = CreateSearcher(partitionsEntry, false, query, searchScope: SearchScope.OneLevel, propertiesToLoad: new[] { "nETBIOSName", "DnsRoot" }))
                    {
                        foreach (var result in searcher.FindAll())
                        {
                            // Results without a NetBIOS value are skipped, so the list holds only
                            // usable names.
                            var netBios = result.Properties.TryGetValue("nETBIOSName", string.Empty);
                            if (string.IsNullOrEmpty(netBios))
                            {
                                continue;
                            }
                            var dnsRoot = result.Properties.TryGetValue("DnsRoot", string.Empty);
                            list.Add((dnsRoot: dnsRoot, netBios: netBios));
                        }
                    }
                    if (list.Count != 0)
                    {
                        // An exact, case-insensitive DnsRoot match is preferred; FirstOrDefault
                        // gives null when there is none.
                        netbiosName = list
                            .Where(c => StringComparer.OrdinalIgnoreCase.Equals(c.dnsRoot, dnsName))
                            .Select(c => c.netBios)
                            .FirstOrDefault();
                        // With no exact match the first collected name is used; when the list is
                        // empty the result stays string.Empty.
                        if (string.IsNullOrEmpty(netbiosName))
                        {
                            netbiosName = list[0].netBios;
                        }
                    }
                }
            }
            return netbiosName;
        }

        /// <summary>
        /// The FindNetbiosName
        /// </summary>
        /// <param name="factory">The factory<see cref="IDirectoryEntryFactory2"/></param>
        /// <returns>The <see cref="string"/></returns>
        public string FindNetbiosName(IDirectoryEntryFactory2 factory)
        {
            // Shorthand that looks up the NetBIOS name of the factory's own domain.
            return FindNetbiosName(factory, factory.DnsName);
        }

        /// <summary>
        /// Escapes a value for use inside an LDAP search filter.
        /// </summary>
        /// <param name="value">The value<see cref="string"/></param>
        /// <returns>The <see cref="string"/></returns>
        private static string EscapeFilterValue(string value)
        {
            // Each special character is replaced by a backslash and two hex digits; for example
            // "a*b(c)" becomes "a\2ab\28c\29". A null value throws here.
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                switch (ch)
                {
                    // The backslash is escaped too, so an input backslash cannot start an escape
                    // sequence of its own.
                    case '\\':
                        builder.Append(@"\5c");
                        break;
                    case '*':
                        builder.Append(@"\2a");
                        break;
                    case '(':
                        builder.Append(@"\28");
                        break;
                    case ')':
                        builder.Append(@"\29");
                        break;
                    case '\0':
                        builder.Append(@"\00");
                        break;
                    // All other characters, including non-ASCII ones, are copied unchanged.
                    default:
                        builder.Append(ch);
                        break;
                }
            }
            return builder.ToString();
        }
    }
}
