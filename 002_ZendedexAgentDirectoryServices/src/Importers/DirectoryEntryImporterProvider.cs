/*
 * Chooses the importer for a schema class name. On first use it builds a case-insensitive map from
 * every resolved importer's TargetSchemaClassName. A name with no importer is added to the map
 * pointing at the default importer, so later lookups return that importer directly. The dnsName
 * argument plays no part in the lookup.
 */
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using Zendedex.DirectoryServices.Clients;
using Zendedex.Attributes;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    [Export(typeof(IDirectoryEntryImporterProvider))]
    [ExportClassFactoryType(ExportClassFactoryType.Singleton)]
    public sealed class DirectoryEntryImporterProvider : IDirectoryEntryImporterProvider
    {
        private readonly DefaultDirectoryEntryImporter _default;
        private readonly Elderen.SafeLazy<ConcurrentDictionary<string, IDirectoryEntryImporter>> _bySchemaClassName;

        public DirectoryEntryImporterProvider(IResolver resolver)
        {
            _default = resolver.Resolve<DefaultDirectoryEntryImporter>();
            _bySchemaClassName =
                new Elderen.SafeLazy<System.Collections.Concurrent.ConcurrentDictionary<string, IDirectoryEntryImporter>>(
                    () =>
                {
                    var dic = new System.Collections.Concurrent.ConcurrentDictionary<string, IDirectoryEntryImporter>(
                        System.StringComparer.OrdinalIgnoreCase);
                    var all = resolver.ResolveAll<IDirectoryEntryImporter>();
                    foreach (var imp in all)
                    {
                        // If two importers report the same target name, case-insensitively, the
                        // one resolved later replaces the earlier.
                        dic[imp.TargetSchemaClassName] = imp;
                    }

                    return dic;
                });
        }

        public IDirectoryEntryImporter GetImporter(string dnsName, string schemaClassName)
        {
            // GetOrAdd stores the default importer under any unknown name, so the map grows with
            // each new class name seen.
            return _bySchemaClassName.Value.GetOrAdd(schemaClassName, scn => _default);
        }
    }
}
