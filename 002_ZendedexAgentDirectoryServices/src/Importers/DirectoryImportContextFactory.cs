/*
 * Builds a DirectoryImportContext for one domain. Create checks dnsName and writer, then loads the
 * domain's configuration and wraps it in a DirectoryClassImportConfigurationProvider. It fills in
 * the entry factory, a searcher factory and a log delegate. When the caller gives no failure
 * callback, failures go to OnImportFailed, which logs them. A missing configuration raises
 * ImportDirectoryException carrying the DNS name.
 */
using System;
using System.ComponentModel.Composition;
using Zendedex.Agent.DirectoryServices.Export;
using Zendedex.Data.Contracts.Agent.DirectoryServices.Policies;
using Zendedex.DirectoryServices.Clients;
using Zendedex.Logging;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    [Export(typeof(IDirectoryImportContextFactory))]
    public sealed class DirectoryImportContextFactory : IDirectoryImportContextFactory
    {
        private readonly IApplicationLog _log;
        private readonly IDirectoryConfigurationProvider _config;
        private readonly IDirectorySearcherFactory _searcherFactory;

        public DirectoryImportContextFactory(IApplicationLog log, IDirectoryConfigurationProvider config, IDirectorySearcherFactory searcherFactory)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _searcherFactory = searcherFactory ?? throw new ArgumentNullException(nameof(searcherFactory));
        }

        /// <summary>
        /// Picks the best label for the log message: the given path, else the entry's Path, else
        /// "unknown". For example, a blank path with a null entry logs as "unknown".
        /// </summary>
        private void OnImportFailed((String Path, IDirectoryEntry Entry, Exception Exception) data)
        {
            var pth = data.Path;
            if (String.IsNullOrWhiteSpace(pth) && data.Entry != null)
            {
                pth = data.Entry.Path;
            }

            if (string.IsNullOrWhiteSpace(pth))
            {
                pth = "unknown";
            }

            _log.Exception(data.Exception, $"Failed to import directory entry \"{pth}\".");
        }

        public IDirectoryImportContext Create(string dnsName, Guid domainId, IDirectoryImportEventWriter writer,
            IDirectoryEntryFactory2 entryFactory, IDirectorySearcherFactory searcherFactory = null,
            Action<(String Path, IDirectoryEntry Entry, Exception Exception)> onImportFailed = null)
        {
            if (String.IsNullOrWhiteSpace(dnsName))
            {
                throw new System.ArgumentException("dnsName cannot be null or empty", nameof(dnsName));
            }

            if (writer == null) throw new ArgumentNullException(nameof(writer));

            // The default callback is this factory's own logging method, so failures are never
            // silently dropped when the caller passes none.
            if (onImportFailed == null)
                onImportFailed = OnImportFailed;

            var configuration = _config.GetConfiguration(dnsName);
            if (configuration == null)
            {
                throw new ImportDirectoryException($"Unable to get configuration for domain \"{dnsName}\"")
                {
                    DnsName = dnsName
                };
            }

            // The entryFactory null check runs inside the initializer, after the configuration has
            // been fetched. A null searcherFactory falls back to the injected one.
            return new DirectoryImportContext
            {
                DnsName = dnsName,
                DomainId = domainId,
                Configuration = configuration,
                ImportConfiguration = new DirectoryClassImportConfigurationProvider(configuration, _log),
                OnImportFailedAction = onImportFailed,
                EntryFactory = entryFactory ?? throw new ArgumentNullException(nameof(entryFactory)),
                SearcherFactory = searcherFactory ?? _searcherFactory,
                Writer = writer,
                Log = LogAction.GetLogAction(_log)
            };
        }
    }
}
