/*
 * Picks the entry importer for a schema class within the domain given by DNS name.
 */
namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryEntryImporterProvider
    {
        IDirectoryEntryImporter GetImporter(string dnsName, string schemaClassName);
    }
}
