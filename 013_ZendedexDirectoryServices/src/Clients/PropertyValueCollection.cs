using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="PropertyValueCollection" /> 
    /// </summary>
    public sealed class PropertyValueCollection : IPropertyValueCollection
    {
        /// <summary>
        /// Defines the _inner
        /// </summary>
        private readonly System.DirectoryServices.PropertyValueCollection _inner;

        /// <summary>
        /// Gets the Count
        /// </summary>
        public int Count => _inner.Count;

        /// <summary>
        /// Gets the PropertyName
        /// </summary>
        public string PropertyName => _inner.PropertyName;

        /// <summary>
        /// Gets the Value
        /// </summary>
        public object Value => _inner.Value;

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
        /// Initializes a new instance of the <see cref="PropertyValueCollection"/> class.
        /// </summary>
        /// <param name="inner">The inner<see cref="System.DirectoryServices.PropertyValueCollection"/></param>
        public PropertyValueCollection(System.DirectoryServices.PropertyValueCollection inner)
        {
            // Value, Count and PropertyName all read through to this live native collection.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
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
            // The non-generic enumerator walks the native collection directly, without the null
            // filter.
            return _inner.GetEnumerator();
        }
    }
}
