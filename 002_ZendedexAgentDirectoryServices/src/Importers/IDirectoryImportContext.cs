/*
 * Per-domain state shared through an import: the domain's DNS name, id and sync policy, class
 * mappings, a set of processed object ids, the event writer, entry and searcher factories, and
 * logging.
 */
using System;
using System.Collections.Generic;
using Zendedex.Data.Contracts.Agent.DirectoryServices.Policies;
using Zendedex.DirectoryServices.Clients;
using Zendedex.DirectoryServices.Logging;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImportContext : IDisposable
    {
        string DnsName { get; }
        Guid DomainId { get; }
        DirectoryServicesDomainSyncContract Configuration { get; }
        IDirectoryClassImportConfigurationProvider ImportConfiguration { get; }
        ISet<Guid> ProcessedIds { get; }
        IDirectoryImportEventWriter Writer { get; }
        IDirectoryEntryFactory2 EntryFactory { get; }
        IDirectorySearcherFactory SearcherFactory { get; }
        /// <summary>
        /// Failure hook for one entry; the factory accepts an optional handler taking the same
        /// path, entry and exception triple.
        /// </summary>
        void OnImportEntryFailed(string path, IDirectoryEntry entry, Exception ex);
        LogDelegate Log { get; }
    }
}
