/*
 * Function shape for ensuring a related directory entry within an importer context, returning a
 * nullable integer.
 */
using Zendedex.DirectoryServices.Clients;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public delegate int? EnsureRelatedEntryDelegate(IDirectoryEntry entry, IDirectoryImporterContext context);
}
