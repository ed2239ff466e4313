using System.DirectoryServices;
using Zendedex.DirectoryServices.Converters;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IPropertyCollectionExtensions" /> 
    /// </summary>
    public static class IPropertyCollectionExtensions
    {
        /// <summary>
        /// The TryGetValue
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="properties">The properties<see cref="IPropertyCollection"/></param>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <param name="defaultValue">The defaultValue<see cref="T"/></param>
        /// <returns>The <see cref="T"/></returns>
        public static T TryGetValue<T>(this IPropertyCollection properties, string propertyName, T defaultValue)
        {
            // An unsupported T returns the default without reading the property at all.
            if (!ConverterDelegates.Converters.TryGetValue(typeof(T), out var converter))
            {
                return defaultValue;
            }
            var (valueFound, propertyValues) = properties.TryGetValue(propertyName);
            if (!valueFound)
            {
                return defaultValue;
            }
            // The converter receives all values, not only the first, and decides how to reduce
            // them.
            var (converted, value) = converter(propertyValues.Values);
            if (!converted)
            {
                return defaultValue;
            }
            // The cast unboxes, so the converter's result must match T exactly.
            return (T)value;
        }

        /// <summary>
        /// The TryGetValue
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="properties">The properties<see cref="IPropertyCollection"/></param>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="(bool, T)"/></returns>
        public static (bool, T) TryGetValue<T>(this IPropertyCollection properties, string propertyName)
        {
            // This form lets callers tell a stored default value apart from an absent or
            // unconvertible one.
            if (!ConverterDelegates.Converters.TryGetValue(typeof(T), out var converter))
            {
                return (false, default(T));
            }
            var (valueFound, propertyValues) = properties.TryGetValue(propertyName);
            if (!valueFound)
            {
                return (false, default(T));
            }
            var (converted, value) = converter(propertyValues.Values);
            if (!converted)
            {
                return (false, default(T));
            }
            return (true, (T)value);
        }

        /// <summary>
        /// The TryGetValues
        /// </summary>
        /// <param name="properties">The properties<see cref="IPropertyCollection"/></param>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="(bool, object[])"/></returns>
        public static (bool valueFound, object[])
            TryGetValues(this IPropertyCollection properties, string propertyName)
        {
            var (valueFound, propertyValues) = properties.TryGetValue(propertyName);
            if (!valueFound)
            {
                return (false, null);
            }
            // Values is a fresh array with null entries dropped.
            return (true, propertyValues.Values);
        }
    }
}
