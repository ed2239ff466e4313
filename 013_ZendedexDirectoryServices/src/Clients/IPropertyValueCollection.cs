using System.Collections;
using System.Collections.Generic;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IPropertyValueCollection" /> 
    /// </summary>
    public interface IPropertyValueCollection : IEnumerable<object>, IEnumerable
    {
        /// <summary>
        /// The this
        /// </summary>
        /// <param name="index">The index<see cref="int"/></param>
        /// <returns>The <see cref="object"/></returns>
        object this[int index] { get; }

        /// <summary>
        /// Gets the Count
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Gets the PropertyName
        /// </summary>
        string PropertyName { get; }

        /// <summary>
        /// Gets the Values
        /// </summary>
        object[] Values { get; }

        /// <summary>
        /// Gets the Value
        /// </summary>
        object Value { get; }
    }
}
