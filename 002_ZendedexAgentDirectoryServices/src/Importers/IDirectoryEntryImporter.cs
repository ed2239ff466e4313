/*
 * Contract for an importer of one schema class, named by TargetSchemaClassName, importing single
 * entries with their mapping, minimum flag and importer context.
 */
using Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses;
using Zendedex.DirectoryServices.Clients;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryEntryImporter
    {
        string TargetSchemaClassName { get; }
        int Import(IDirectoryEntry entry, DirectoryClassMapping mappings, bool minimum, IDirectoryImporterContext context);
    }
}
