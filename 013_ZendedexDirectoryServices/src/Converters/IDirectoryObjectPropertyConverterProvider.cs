/*
 * Declares a delegate that maps an array of values to a success flag and a result, and a provider
 * contract that looks up property converters by name or by type.
 */
using System;

using Zendedex.DirectoryServices.Clients;

namespace Zendedex.DirectoryServices.Converters
{
    public delegate (bool success, object value) ConverterDelegate(object[] values);

    public interface IDirectoryObjectPropertyConverterProvider
    {
        IDirectoryObjectPropertyConverter GetConverter(string name);

        IDirectoryObjectPropertyConverter GetConverter(Type type);

        (bool success, object value) TryConvert(object value, string converterName);

        (bool success, object value) TryConvert(object value, Type toType);
    }
}
