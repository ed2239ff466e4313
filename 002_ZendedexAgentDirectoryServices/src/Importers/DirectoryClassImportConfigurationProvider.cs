/*
 * Gives, for the one domain-sync policy held from construction, the class mapping an import uses
 * for a directory schema class, and writes a verbose log line when no mapping applies.
 */
using System;
using Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses;
using Zendedex.Data.Contracts.Agent.DirectoryServices.Policies;
using Zendedex.Logging;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    /// <summary>
    /// The class mappings of a domain-sync policy: the mapping of the schema class (by name,
    /// ignoring case), else the "_default" mapping, else none (the class is not imported).
    /// </summary>
    public sealed class DirectoryClassImportConfigurationProvider : IDirectoryClassImportConfigurationProvider
    {
        private readonly DirectoryServicesDomainSyncContract _configuration;
        private readonly IApplicationLog _log;

        public DirectoryClassImportConfigurationProvider(DirectoryServicesDomainSyncContract configuration, IApplicationLog log)
        {
            // Both dependencies are checked here, so GetMappings can use them without null checks.
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _log = log ?? throw new ArgumentNullException(nameof(log));
        }

        public DirectoryClassMapping GetMappings(string schemaClassName)
        {
            var mappings = _configuration.Mappings;
            // A policy with no mappings table gives null for every class, and nothing is logged.
            if (mappings == null)
                return null;
            // A null or empty class name skips the direct lookup and goes straight to the default
            // entry; for example, "" in a table that has a default entry returns that entry.
            if (!string.IsNullOrEmpty(schemaClassName) && mappings.TryGetValue(schemaClassName, out DirectoryClassMapping mapping))
                return mapping;
            if (mappings.TryGetValue(DirectoryClassMapping.DefaultSchemaClassName, out mapping))
                return mapping;
            // This is reached only when neither the named entry nor the default entry exists.
            _log.Verbose($"Directory class \"{schemaClassName}\" has no mapping in the policy for \"{_configuration.DnsName}\"; not imported.");
            return null;
        }
    }
}
