/*
 * Looks up the directory class mapping for a schema class name, the same mapping type that entry
 * importers receive.
 */
using Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryClassImportConfigurationProvider
    {
        DirectoryClassMapping GetMappings(string schemaClassName);
    }
}
