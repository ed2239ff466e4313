/*
 * Publishes the shared GUID converter through MEF under the contract name "BinaryGUID", adding no
 * behaviour.
 */
using System.ComponentModel.Composition;
using Zendedex.DirectoryServices.Converters;

namespace Zendedex.Agent.DirectoryServices.Export.Converters
{
    [Export("BinaryGUID", typeof(IDirectoryObjectPropertyConverter))]
    public sealed class GuidDirectoryObjectPropertyConverter : Zendedex.DirectoryServices.Converters.GuidDirectoryObjectPropertyConverter
    {
    }
}
