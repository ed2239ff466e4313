/*
 * Builds the import context for one domain from its name, id, writer and entry factory; the
 * searcher factory and failure callback may be omitted.
 */
using System;
using Zendedex.DirectoryServices.Clients;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImportContextFactory
    {
        IDirectoryImportContext Create(string dnsName, Guid domainId, IDirectoryImportEventWriter writer, IDirectoryEntryFactory2 entryFactory, IDirectorySearcherFactory searcherFactory = null, Action<(string Path, IDirectoryEntry Entry, Exception Exception)> onImportFailed = null);
    }
}
