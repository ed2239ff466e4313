using System;
using System.DirectoryServices;
using System.Linq;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="SearchResultPropertyCollection" /> 
    /// </summary>
    public sealed class SearchResultPropertyCollection : IPropertyCollection
    {
        /// <summary>
        /// Defines the _inner
        /// </summary>
        private readonly ResultPropertyCollection _inner;

        /// <summary>
        /// Defines the _createEntrySearcherFunc
        /// </summary>
        private readonly Func<string, IDirectorySearcher> _createEntrySearcherFunc;

        /// <summary>
        /// Gets the PropertyNames
        /// </summary>
        public string[] PropertyNames => _inner.PropertyNames.OfType<string>().ToArray();

        /// <summary>
        /// Gets the Count
        /// </summary>
        public int Count => _inner.Count;

        /// <summary>
        /// The this
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="IPropertyValueCollection"/></returns>
        public IPropertyValueCollection this[string propertyName]
        {
            get
            {
                // A null from the inner collection is passed on as null rather than wrapped, so
                // callers must check it.
                var property = _inner[propertyName];
                if (property == null)
                {
                    return null;
                }
                // Each access builds a new wrapper, carrying the name in the caller's spelling.
                return new SearchResultPropertyValueCollection(property, propertyName);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchResultPropertyCollection"/> class.
        /// </summary>
        /// <param name="inner">The inner<see cref="ResultPropertyCollection"/></param>
        /// <param name="createEntrySearcherFunc">The createEntrySearcherFunc<see cref="Func{string, IDirectorySearcher}"/></param>
        public SearchResultPropertyCollection(ResultPropertyCollection inner, Func<string, IDirectorySearcher> createEntrySearcherFunc)
        {
            // The searcher function is kept only to hand on to paged readers.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _createEntrySearcherFunc = createEntrySearcherFunc ?? throw new ArgumentNullException(nameof(createEntrySearcherFunc));
        }

        /// <summary>
        /// The Contains
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="bool"/></returns>
        public bool Contains(string propertyName)
        {
            return _inner.Contains(propertyName);
        }

        /// <summary>
        /// The GetPagedReader
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="IDirectoryEntryPagedPropertyReader"/></returns>
        public IDirectoryEntryPagedPropertyReader GetPagedReader(string propertyName)
        {
            // Going through the indexer makes a missing property yield null rather than a reader
            // over nothing.
            var property = this[propertyName];
            if (property == null)
            {
                return null;
            }
            return new DirectoryEntryPagedPropertyReader(property, _createEntrySearcherFunc);
        }

        /// <summary>
        /// The TryGetValue
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="(bool found, IPropertyValueCollection)"/></returns>
        public (bool found, IPropertyValueCollection) TryGetValue(string propertyName)
        {
            // Contains is checked first so a missing name returns (false, null) without building a
            // wrapper.
            return _inner.Contains(propertyName)
                ? (found: true, new SearchResultPropertyValueCollection(_inner[propertyName], propertyName))
                : (found: false, null);
        }
    }
}
