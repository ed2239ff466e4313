/*
 * Publishes the shared binary SID property converter through MEF under the contract name
 * "BinarySID", adding no behaviour.
 */
using System.ComponentModel.Composition;
using Zendedex.DirectoryServices.Converters;

namespace Zendedex.Agent.DirectoryServices.Converters
{
    [Export("BinarySID", typeof(IDirectoryObjectPropertyConverter))]
    public sealed class BinarySIDDirectoryObjectPropertyConverter : Zendedex.DirectoryServices.Converters.BinarySIDDirectoryObjectPropertyConverter
    {
    }
}
