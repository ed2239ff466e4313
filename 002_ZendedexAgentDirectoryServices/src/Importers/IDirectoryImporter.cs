/*
 * Runs an import from a directory searcher under a shared import context, given look-ahead
 * settings and a cancellation token.
 */
using System.Threading;
using Zendedex.DirectoryServices.Clients;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImporter
    {
        void Import(IDirectorySearcher searcher, ImporterLookAheadSettings lookAheadSettings,
            CancellationToken cancel, IDirectoryImportContext context);
    }
}
