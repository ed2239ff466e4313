/*
 * Exports the shared directory searcher factory through MEF, routing its logging to the
 * application log through LogAction and passing along the injected property converter provider.
 */
using System.ComponentModel.Composition;
using Zendedex.DirectoryServices.Clients;
using Zendedex.DirectoryServices.Converters;
using Zendedex.Logging;

namespace Zendedex.Agent.DirectoryServices.Export.Clients
{
    [Export(typeof(IDirectorySearcherFactory))]
    public sealed class DirectorySearcherFactory : Zendedex.DirectoryServices.Clients.DirectorySearcherFactory
    {
        public DirectorySearcherFactory(IApplicationLog log, IDirectoryObjectPropertyConverterProvider converters)
            : base(LogAction.GetLogAction(log), converters)
        {
        }
    }
}
