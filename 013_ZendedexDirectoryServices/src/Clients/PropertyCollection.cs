using System;
using System.DirectoryServices;
using System.Linq;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="PropertyCollection" /> 
    /// </summary>
    public sealed class PropertyCollection : IPropertyCollection
    {
        /// <summary>
        /// Defines the _inner
        /// </summary>
        private readonly System.DirectoryServices.PropertyCollection _inner;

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
                // Lookups by name on the native collection are expected to yield a collection
                // object, so TryGetValue relies on Contains for presence rather than on this null
                // check.
                var property = _inner[propertyName];
                if (property == null)
                {
                    return null;
                }
                // Each access builds a new wrapper over the live native values.
                return new PropertyValueCollection(property);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyCollection"/> class.
        /// </summary>
        /// <param name="inner">The inner<see cref="System.DirectoryServices.PropertyCollection"/></param>
        /// <param name="createEntrySearcherFunc">The createEntrySearcherFunc<see cref="Func{string, IDirectorySearcher}"/></param>
        public PropertyCollection(System.DirectoryServices.PropertyCollection inner, Func<string, IDirectorySearcher> createEntrySearcherFunc)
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
            // A null property yields null instead of a reader.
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
            // Contains is checked first so absence yields (false, null) rather than an empty
            // wrapper.
            return _inner.Contains(propertyName)
                ? (found: true, this[propertyName])
                : (found: false, null);

        }
    }
}
