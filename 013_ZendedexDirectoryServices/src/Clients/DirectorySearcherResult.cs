using System;
using System.DirectoryServices;
using System.Linq;
using Zendedex.DirectoryServices.Logging;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="DirectorySearcherResult" /> 
    /// </summary>
    public sealed class DirectorySearcherResult : IDirectorySearcherResult
    {
        /// <summary>
        /// Defines the _inner
        /// </summary>
        private readonly SearchResult _inner;

        /// <summary>
        /// Defines the _createEntrySearcherFunc
        /// </summary>
        private readonly Func<string, IDirectoryEntry, bool, IDirectorySearcher> _createEntrySearcherFunc;

        /// <summary>
        /// Defines the _properties
        /// </summary>
        private SearchResultPropertyCollection _properties;

        /// <summary>
        /// Gets the Properties
        /// </summary>
        public IPropertyCollection Properties => _properties ?? (
            _properties = new SearchResultPropertyCollection(_inner.Properties, CreateEntrySearcher)
        );

        /// <summary>
        /// Gets the Path
        /// </summary>
        public string Path => _inner.Path;

        /// <summary>
        /// Gets the SchemaClassName
        /// </summary>
        public string SchemaClassName
        {
            get
            {
                var classNames = _inner.Properties["objectClass"];
                // Missing or empty objectClass gives an empty string, never null.
                if (classNames == null || classNames.Count <= 0)
                {
                    return string.Empty;
                }
                // The last objectClass value is taken as the class name; for "top, person, user"
                // that is "user".
                var index = classNames.Count - 1;
                return classNames[index].ToString();
            }
        }

        /// <summary>
        /// Gets the DistinguishedName
        /// </summary>
        public string DistinguishedName => Properties.TryGetValue<string>("distinguishedName", string.Empty);

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectorySearcherResult"/> class.
        /// </summary>
        /// <param name="inner">The inner<see cref="SearchResult"/></param>
        /// <param name="createEntrySearcherFunc">The createEntrySearcherFunc<see cref="Func{string, IDirectoryEntry, bool, IDirectorySearcher}"/></param>
        public DirectorySearcherResult(SearchResult inner, Func<string, IDirectoryEntry, bool, IDirectorySearcher> createEntrySearcherFunc)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _createEntrySearcherFunc = createEntrySearcherFunc ?? throw new ArgumentNullException(nameof(createEntrySearcherFunc));
        }

        /// <summary>
        /// The CreateEntrySearcher
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="IDirectorySearcher"/></returns>
        private IDirectorySearcher CreateEntrySearcher(string propertyName)
        {
            // Every paged request binds a fresh entry for this result.
            var entry = GetDirectoryEntry();
            // Ownership true makes the searcher dispose that fresh entry along with itself.
            return _createEntrySearcherFunc(propertyName, entry, true);
        }

        /// <summary>
        /// The GetDirectoryEntry
        /// </summary>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        public IDirectoryEntry GetDirectoryEntry()
        {
            // Each call creates a new native entry and wrapper; the caller is responsible for
            // disposing it.
            return new DirectoryEntry(_inner.GetDirectoryEntry(), _createEntrySearcherFunc);
        }
    }
}
