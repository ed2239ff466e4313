using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="SearchResultPropertyValueCollection" /> 
    /// </summary>
    public sealed class SearchResultPropertyValueCollection : IPropertyValueCollection
    {
        /// <summary>
        /// Defines the _inner
        /// </summary>
        private readonly ResultPropertyValueCollection _inner;

        /// <summary>
        /// Gets the PropertyName
        /// </summary>
        public string PropertyName { get; }

        /// <summary>
        /// Gets the Count
        /// </summary>
        public int Count => _inner.Count;

        /// <summary>
        /// Gets the Value
        /// </summary>
        public object Value => _inner.Count <= 0 ? null : _inner[0];

        /// <summary>
        /// Gets the Values
        /// </summary>
        public object[] Values => _inner.OfType<object>().ToArray();

        /// <summary>
        /// The this
        /// </summary>
        /// <param name="index">The index<see cref="int"/></param>
        /// <returns>The <see cref="object"/></returns>
        public object this[int index] => _inner[index];

        /// <summary>
        /// Initializes a new instance of the <see cref="SearchResultPropertyValueCollection"/> class.
        /// </summary>
        /// <param name="inner">The inner<see cref="ResultPropertyValueCollection"/></param>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        public SearchResultPropertyValueCollection(ResultPropertyValueCollection inner, string propertyName)
        {
            // propertyName is stored as given, even if null; the paged reader builds its range
            // names from it.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            PropertyName = propertyName;
        }

        /// <summary>
        /// The GetEnumerator
        /// </summary>
        /// <returns>The <see cref="IEnumerator{object}"/></returns>
        public IEnumerator<object> GetEnumerator()
        {
            // OfType drops null entries, so enumeration can yield fewer items than Count.
            return _inner.OfType<object>().GetEnumerator();
        }

        /// <summary>
        /// The System.Collections.IEnumerable.GetEnumerator
        /// </summary>
        /// <returns>The <see cref="IEnumerator"/></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // The non-generic enumerator walks the inner collection directly, without that null
            // filter.
            return _inner.GetEnumerator();
        }
    }
}
