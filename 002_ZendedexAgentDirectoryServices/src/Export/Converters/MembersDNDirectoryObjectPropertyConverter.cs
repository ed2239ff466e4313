/*
 * Publishes the shared MembersDN converter through MEF under the contract name "MembersDN", adding
 * no behaviour.
 */
using System.ComponentModel.Composition;
using Zendedex.DirectoryServices.Converters;

namespace Zendedex.Agent.DirectoryServices.Export.Converters
{
    [Export("MembersDN", typeof(IDirectoryObjectPropertyConverter))]
    public sealed class MembersDNDirectoryObjectPropertyConverter : Zendedex.DirectoryServices.Converters.MembersDNDirectoryObjectPropertyConverter
    {
    }
}
