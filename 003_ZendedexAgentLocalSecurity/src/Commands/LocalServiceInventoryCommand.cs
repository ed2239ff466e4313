/*
 * Inventories the services reported by the service detail provider. For each service it adds a
 * daemon resource, the service's user account and its program file to the shared event, then links
 * the three on the local computer resource. File hashes go through a cache database created at
 * construction. An item the cache returns is reused, and otherwise the file is hashed, a new
 * FileItem is built and, when a database exists, written back. Execute always returns true, so the
 * base Run always sends the event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Elderen;
using Elderen.Diagnostics;
using Elderen.Parameters;
using Microsoft.Win32;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Commands;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Agent.FileInventory.Events;
using Zendedex.Agent.LocalSecurity.Events;
using Zendedex.Agent.LocalSecurity.Services;
using Unity;

namespace Zendedex.Agent.LocalSecurity.Commands
{
    [ClientCommand("Invoke", "ServiceInventory")]
    public sealed class LocalServiceInventoryCommand : BaseLocalSecurityInventoryCommand
    {
        private readonly IFileHashDatabase _fileHashCacheDatabase;
        private readonly IHashAlgorithmProvider _hashAlgorithmProvider;
        private readonly IServiceDetailProvider _serviceProvider;

        /// <summary>
        /// Resolves every dependency from ServiceLocation. Unity uses the constructor marked with
        /// InjectionConstructor.
        /// </summary>
        public LocalServiceInventoryCommand()
            : this(ServiceLocation.Resolve<IAgentState>(),
                ServiceLocation.Resolve<ILocalSecurityEventSender>(),
                ServiceLocation.Resolve<IServiceDetailProvider>(),
                ServiceLocation.Resolve<IHashAlgorithmProvider>(),
                ServiceLocation.Resolve<IFileHashDatabaseFactory>())
        {
        }

        [InjectionConstructor]
        public LocalServiceInventoryCommand(IAgentState agentState, ILocalSecurityEventSender eventSender,
            IServiceDetailProvider serviceProvider, IHashAlgorithmProvider hashAlgorithmProvider, IFileHashDatabaseFactory fileHashDatabaseFactory)
            : base(eventSender, agentState)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _hashAlgorithmProvider = hashAlgorithmProvider ?? throw new ArgumentNullException(nameof(hashAlgorithmProvider));
            if (fileHashDatabaseFactory == null) throw new ArgumentNullException(nameof(fileHashDatabaseFactory));

            // The database is created once for the command's lifetime. InventoryFile also copes
            // with a null database by hashing without caching.
            _fileHashCacheDatabase = fileHashDatabaseFactory.Create();
        }

        protected override bool Execute(ParameterValueCollection parameters, CancellationToken cancellationToken)
        {
            InventoryServices(_serviceProvider.GetServices(cancellationToken));
            return true;
        }

        private void InventoryServices(IEnumerable<ServiceDetail> services)
        {
            foreach (var service in services)
            {
                var macDaemonResource = InventoryMacDaemon(service.Name);
                // A null ServiceUser gives a null user resource, and a missing program gives a
                // null file resource. Both nulls are passed on to AddMacDaemonSettings as they
                // are.
                var serviceUserResource = InventoryLocalUser(service.ServiceUser);
                var fileResource = InventoryFile(service.Program);
                LocalComputerResource.AddMacDaemonSettings(macDaemonResource, serviceUserResource, fileResource, service.SpawnType);
            }
        }

        private ResourceInventory InventoryFile(string filePath)
        {
            // File.Exists is false for a null, empty or missing path, so such services get no file
            // resource and no hashing.
            if (!File.Exists(filePath))
            {
                return null;
            }

            FileItem existingFileItem = null;
            var lastWriteTime = File.GetLastWriteTime(filePath);
            if (_fileHashCacheDatabase == null)
            {
                Logger.Warning("No FileHash database is being used, but a file is being inventoried.");
            }
            else
            {
                // Reuse depends only on whether the cache hands back an item through
                // existingFileItem. isLatestItemInDb only drives the log line below.
                var isLatestItemInDb = _fileHashCacheDatabase.IsLatestFileItemInDatabase(filePath, lastWriteTime, out existingFileItem, out var unused);
                if (isLatestItemInDb)
                {
                    Logger.Verbose($"File '{filePath}' is up-to-date in the FileHash database.");
                }
            }

            // Reached also when no cache database exists; the file is then hashed with no
            // directory record.
            if (existingFileItem == null)
            {
                var parentDirectoryName = Path.GetDirectoryName(filePath);
                // With no database the directory id is 0 and the directory is null.
                var directoryId = _fileHashCacheDatabase?.GetDirectoryId(parentDirectoryName) ?? 0;
                var fileDirectory = _fileHashCacheDatabase?.GetDirectoryById(directoryId);

                // Each entry maps an algorithm key to a base64 hash string. The key's ToString
                // becomes the FileHash AlgorithmId.
                var algLookup = _hashAlgorithmProvider.GetAllHashesForFile(filePath);

                existingFileItem = new FileItem()
                {
                    FileDirectory = fileDirectory,
                    FileDirectoryId = directoryId,
                    DiscoveryDate = DateTime.Now,
                    Name = Path.GetFileName(filePath),
                    LastModified = lastWriteTime,
                };
                foreach (var kvp in algLookup)
                {
                    existingFileItem.FileHashes.Add(new FileHash()
                    {
                        AlgorithmId = kvp.Key.ToString(),
                        HashBase64 = kvp.Value
                    });
                }

                if (_fileHashCacheDatabase != null)
                {
                    // Storing the new item lets a later run find it in the cache and skip hashing.
                    _fileHashCacheDatabase.UpdateFileItem(existingFileItem);
                    Logger.Info($"Added file '{filePath}' to FileHash database.");
                }
            }

            return _event.AddFileResource(existingFileItem, filePath);
        }
    }
}
