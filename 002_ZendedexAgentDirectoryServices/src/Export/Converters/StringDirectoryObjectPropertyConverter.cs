/*
 * Publishes the shared string converter through MEF under the contract name "String", adding no
 * behaviour.
 */
using System.ComponentModel.Composition;
using Zendedex.DirectoryServices.Converters;

namespace Zendedex.Agent.DirectoryServices.Export.Converters
{
    [Export("String", typeof(IDirectoryObjectPropertyConverter))]
    public sealed class StringDirectoryObjectPropertyConverter : Zendedex.DirectoryServices.Converters.StringDirectoryObjectPropertyConverter
    {
    }
}
