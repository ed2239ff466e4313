/*
 * Runs one directory import for a configured domain. It resolves the configuration and credential
 * by DNS name, fills in a query and a directory partner when the caller leaves them blank, and
 * then drives the importer through a searcher, an event writer and an import context built for
 * this run. Unless a full sync is requested, it looks up the last recorded update sequence number
 * and invocation id, keyed by domain, partner and query hash, and hands them to the searcher.
 * After the import completes, it stores the searcher's new position for the next run.
 */
using System;
using System.Threading;
using Zendedex.DirectoryServices;
using Zendedex.DirectoryServices.Clients;
using Zendedex.Data.Contracts.Agent.Security;
using Zendedex.Agent.DirectoryServices.Importers;
using Zendedex.Extensions;

namespace Zendedex.Agent.DirectoryServices.Automation
{
    public sealed class ImportDirectoryCommandHandler
    {
        private readonly IDirectoryConfigurationProvider _config;
        private readonly IAgentCredentialProvider _creds;
        private readonly IDirectorySearcherFactory _sfactory;
        private readonly IDirectoryImporter _importer;
        private readonly IDirectoryImportEventWriterFactory _wfactory;
        private readonly IDirectoryEntryFactory _defactory;
        private readonly IDirectoryImportContextFactory _cxfactory;
        private readonly Zendedex.Logging.IApplicationLog _log;
        private readonly IDirectoryImporterRecordStorage _storage;
        private readonly IHashProvider _hasher;

        /// <summary>
        /// Fallback LDAP filter, used only when the caller passes a blank query and the
        /// configuration has no DefaultLdapQuery.
        /// </summary>
        private const string _defaultQuery = "(|(&(objectclass=user)(objectcategory=person)(!(sAMAccountType=805306370)))(objectcategory=group)(objectCategory=container)(objectCategory=organizationalUnit))";

        public ImportDirectoryCommandHandler(
            IDirectoryConfigurationProvider config,
            IAgentCredentialProvider creds,
            IDirectorySearcherFactory sfactory,
            IDirectoryImporter importer,
            IDirectoryImportEventWriterFactory wfactory,
            IDirectoryEntryFactory defactory,
            IDirectoryImportContextFactory cxfactory,
            Zendedex.Logging.IApplicationLog log,
            IDirectoryImporterRecordStorage storage,
            IHashProvider hasher)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _creds = creds ?? throw new ArgumentNullException(nameof(creds));
            _sfactory = sfactory ?? throw new ArgumentNullException(nameof(sfactory));
            _importer = importer ?? throw new ArgumentNullException(nameof(importer));
            _wfactory = wfactory ?? throw new ArgumentNullException(nameof(wfactory));
            _defactory = defactory ?? throw new ArgumentNullException(nameof(defactory));
            _cxfactory = cxfactory ?? throw new ArgumentNullException(nameof(cxfactory));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _hasher = hasher ?? throw new ArgumentNullException(nameof(hasher));
        }

        /// <summary>
        /// Argument, configuration and credential failures are thrown before the try block and
        /// reach the caller as they are. Any exception from the import stage is wrapped in
        /// ImportDirectoryHandlerException with DnsName set. Null searchConfiguration, useLdaps and
        /// maxEventResourceCount values are passed on unchanged to the factories.
        /// </summary>
        public void ProcessRecord(string dnsName, Guid policyId, string query, string directoryPartnerDnsName, bool? searchConfiguration, bool? useLdaps, int? maxEventResourceCount, Importers.ImporterLookAheadSettings lookAheadSettings, CancellationToken cancel, bool? fullSync)
        {
            if (string.IsNullOrWhiteSpace(dnsName))
            {
                throw new ArgumentException("dnsName cannot be null or empty", nameof(dnsName));
            }

            var dssync = _config.GetConfiguration(dnsName);
            if (dssync == null)
            {
                throw new ImportDirectoryHandlerException("Unable to find configuration for directory DNS name \"" + dnsName + "\"") { DnsName = dnsName };
            }

            var cred = _creds.GetCredential(dssync.CredentialId);
            if (cred == null)
            {
                throw new ImportDirectoryHandlerCredentialException($"Unable to get credential {dssync.CredentialId} for directory DNS name \"{dnsName}\"") { DnsName = dnsName, CredentialId = dssync.CredentialId };
            }

            try
            {
                if (string.IsNullOrWhiteSpace(query))
                {
                    // Example: if query is blank and dssync.DefaultLdapQuery is also blank,
                    // _defaultQuery is used. This runs before hashing, so the stored sync position
                    // is keyed by the query actually used.
                    query = !string.IsNullOrWhiteSpace(dssync.DefaultLdapQuery) ? dssync.DefaultLdapQuery : _defaultQuery;
                }

                if (string.IsNullOrWhiteSpace(directoryPartnerDnsName))
                {
                    // Asks the entry factory for the partner's distinguished name using the
                    // resolved credential, then converts it to a DNS name. If the result is blank,
                    // the differential-sync branches below are skipped.
                    directoryPartnerDnsName = NameUtils.GetDnsFromDistinguishedName(_defactory.FindDirectoryPartnerDistinguishedName(dnsName, cred.UserName, cred.Password.ToUnsecureString()));
                }

                _log.Info("Syncing \"" + dnsName + "\" with username \"" + cred.UserName + "\" and dc \"" + directoryPartnerDnsName + "\" using query: " + query + ".");

                var propertiesToLoad = new[] { "objectClass", "distinguishedName", "sAMAccountName", "objectSID", "objectGUID" };

                // One combined factory, bound to this partner and LDAPS choice, is shared by both
                // the searcher and the import context.
                var defactory2 = _defactory.CreateFactory2(dnsName, cred.UserName, cred.Password.ToUnsecureString(), directoryPartnerDnsName, useLdaps);

                long? lastUpdateSeqNum = null;
                Guid? lastInvocationIdContext = null;

                string hashOfQuery = null;

                // Any change to the query text, even in whitespace, produces a different hash and
                // so a separate stored position that starts out empty. If only one of the stored
                // values comes back, both are still passed to the searcher as returned.
                if (fullSync != true && !string.IsNullOrWhiteSpace(directoryPartnerDnsName))
                {
                    hashOfQuery = _hasher.HashStringSha1Base64(query);

                    (lastUpdateSeqNum, lastInvocationIdContext) = _storage.GetLastImport(dnsName, directoryPartnerDnsName, hashOfQuery);

                    if (lastUpdateSeqNum.HasValue && lastInvocationIdContext.HasValue)
                    {
                        _log.Info($"Will attempt differential sync for \"{dnsName}\" from USN {lastUpdateSeqNum.Value}.");
                    }
                }

                // The stored USN and invocation id go to the searcher; they are null on a full
                // sync or when nothing is stored. The nested usings dispose the context first,
                // then the writer, then the searcher.
                using (var searcher = _sfactory.CreateSearcher(defactory2, query, searchConfiguration, 128, System.DirectoryServices.SearchScope.Subtree, propertiesToLoad, lastUpdateSeqNum, lastInvocationIdContext))
                {
                    using (var writer = _wfactory.Create(policyId, maxEventResourceCount))
                    {
                        using (var context = _cxfactory.Create(dnsName, dssync.DomainId, writer, defactory2))
                        {
                            _importer.Import(searcher, lookAheadSettings, cancel, context);

                            // Saving only happens after Import returns normally; if Import throws,
                            // the previous position stays as it was. Because hashOfQuery is set
                            // only in the non-full-sync branch, a full sync records no new
                            // position.
                            if (!string.IsNullOrWhiteSpace(hashOfQuery) && !string.IsNullOrWhiteSpace(directoryPartnerDnsName))
                            {
                                // The saved position is the one the searcher captured when it was
                                // created, not anything observed during the import, and both
                                // values must be present for it to be stored.
                                lastUpdateSeqNum = searcher.UsnAtCreation;

                                lastInvocationIdContext = searcher.InvocationIdAtCreation;

                                if (lastUpdateSeqNum.HasValue && lastInvocationIdContext.HasValue)
                                {
                                    _log.Info($"Saving differential sync for \"{dnsName}\", USN {lastUpdateSeqNum.Value}, invocation {lastInvocationIdContext.Value}.");
                                    _storage.SetLastImport(dnsName, directoryPartnerDnsName, hashOfQuery, lastUpdateSeqNum.Value, lastInvocationIdContext.Value);
                                }
                            }
                        }
                    }
                }
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception ex)
            {
                // Keeps the original exception as the inner exception so the underlying cause is
                // not lost.
                throw new ImportDirectoryHandlerException("Failed to import data from directory \"" + dnsName + "\"", ex) { DnsName = dnsName };
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }
    }
}
