/*
 * Exports the shared directory entry factory through MEF, giving it a delegate that forwards each
 * entry-searcher request, with all three arguments, to the injected searcher factory.
 */
using System.ComponentModel.Composition;
using Zendedex.DirectoryServices.Clients;

namespace Zendedex.Agent.DirectoryServices.Export.Clients
{
    [Export(typeof(IDirectoryEntryFactory))]
    public sealed class DirectoryEntryFactory : Zendedex.DirectoryServices.Clients.DirectoryEntryFactory
    {
        public DirectoryEntryFactory(IDirectorySearcherFactory searcherFactory)
            : base((p, d, o) => searcherFactory.CreateEntrySearcher(p, d, o))
        {
        }
    }
}
