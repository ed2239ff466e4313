/*
 * Holds the per-domain state shared by importers during one run: domain name and id,
 * configuration, event writer, entry and searcher factories, log delegate and failure callback.
 * ProcessedIds starts empty and is what DirectoryImporter checks to decide between a full import
 * and a minimum one. Dispose does nothing.
 */
using Zendedex.DirectoryServices.Logging;
using System;
using System.Collections.Generic;
using Zendedex.Data.Contracts.Agent.DirectoryServices.Policies;
using Zendedex.DirectoryServices.Clients;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public class DirectoryImportContext : IDirectoryImportContext, IDisposable
    {
        public string DnsName { get; set; }
        public Guid DomainId { get; set; }
        public DirectoryServicesDomainSyncContract Configuration { get; set; }
        public IDirectoryClassImportConfigurationProvider ImportConfiguration { get; set; }
        public IDirectoryImportEventWriter Writer { get; set; }
        public IDirectoryEntryFactory2 EntryFactory { get; set; }
        public IDirectorySearcherFactory SearcherFactory { get; set; }
        public ISet<Guid> ProcessedIds { get; set; }
        public Action<(String Path, IDirectoryEntry Entry, Exception Exception)> OnImportFailedAction { get; set; }
        /// <summary>
        /// Packs the three arguments into the tuple OnImportFailedAction expects.
        /// DirectoryImportContextFactory always assigns that action.
        /// </summary>
        public void OnImportEntryFailed(string path, IDirectoryEntry entry, Exception ex)
        {

            OnImportFailedAction((path, entry, ex));
        }
        public LogDelegate Log { get; set; }

        public DirectoryImportContext()
        {
            ProcessedIds = new HashSet<Guid>();
        }

        public void Dispose()
        {
        }
    }
}
