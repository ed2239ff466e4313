/*
 * Publishes the shared GuidN converter through MEF under the contract name "BinaryGUIDN", adding
 * no behaviour.
 */
using System.ComponentModel.Composition;
using Zendedex.DirectoryServices.Converters;

namespace Zendedex.Agent.DirectoryServices.Export.Converters
{
    [Export("BinaryGUIDN", typeof(IDirectoryObjectPropertyConverter))]
    public sealed class GuidNDirectoryObjectPropertyConverter : Zendedex.DirectoryServices.Converters.GuidNDirectoryObjectPropertyConverter
    {
    }
}
