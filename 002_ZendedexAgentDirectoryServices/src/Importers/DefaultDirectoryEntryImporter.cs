/*
 * Writes one directory entry to the import writer as a resource. The resource is keyed by the
 * entry's Guid and name. For a container mapping it may link a parent that lies in the same
 * domain, then it resolves relationship mappings into lists of related distinguished names, and
 * finally writes a data block of name/value rows. Import runs ImportResourceMappings before
 * opening the data block, so every related entry has already been passed to
 * context.EnsureRelatedEntry by the time the association rows are written. ImportData then writes
 * the mapped property values. In minimum mode relationships are skipped and the smaller property
 * list is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zendedex.Agent.DirectoryServices.Core;
using Zendedex.Data.Contracts.Agent.DirectoryServices;
using Zendedex.Data.Contracts.Agent.DirectoryServices.Constants;
using Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses;
using Zendedex.DirectoryServices;
using Zendedex.DirectoryServices.Clients;
using Zendedex.DirectoryServices.Converters;
using Zendedex.Logging;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public sealed class DefaultDirectoryEntryImporter : IDirectoryEntryImporter
    {
        private readonly IApplicationLog _log;
        private readonly IDirectoryObjectPropertyConverterProvider _converters;

        /// <summary>
        /// Always null, so this importer is tied to no schema class name;
        /// DirectoryEntryImporterProvider returns it through GetOrAdd for names with no dedicated
        /// importer.
        /// </summary>
        public string TargetSchemaClassName
        {
            get
            {
                return null;
            }
        }

        public DefaultDirectoryEntryImporter(IApplicationLog log, IDirectoryObjectPropertyConverterProvider converters)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _converters = converters ?? throw new ArgumentNullException(nameof(converters));
        }

        /// <summary>
        /// Writes exactly one row per mapping, in mapping order. A named converter is tried first.
        /// If there is no converter name, the converter cannot be found, or it reports no value,
        /// the raw property of the same name is used. If that is also missing, the row value is
        /// null.
        /// </summary>
        private void ImportData(
            IEnumerable<DirectoryClassPropertyMapping> pmappings,
            IDirectoryEntry entry, IDirectoryImportEventResourceDataContext dataContext)
        {
            foreach (var pm in pmappings)
            {
                var pn = pm.PropertyName;
                // A blank converter name skips the lookup. A null from GetConverter is handled the
                // same way, by the check below.
                var converter = string.IsNullOrWhiteSpace(pm.ConverterName) ? null : _converters.GetConverter(pm.ConverterName);
                object propValue = null;
                var hasPropValue = false;
                if (converter != null)
                {
                    (hasPropValue, propValue) = converter.TryConvert(pn, entry.Properties);
                }

                // This fallback also covers a converter that exists but declined the property, so
                // the row still carries the raw directory value when there is one.
                if (!hasPropValue)
                {
                    (hasPropValue, var prop) = entry.Properties.TryGetValue(pn);
                    if (hasPropValue)
                        propValue = prop.Value;
                }

                // The row is written even when propValue is null, so every mapped name appears in
                // the output.
                dataContext.WriteNameValueRow(pm.PropertyName, propValue);
            }
        }

        /// <summary>
        /// Returns a map from ResourceAssociationId to the mapping's property name and the
        /// (distinguished name, entry id) pairs that could be imported. A mapping is logged and
        /// skipped when its converter name is blank, its converter is missing or its conversion
        /// fails. It is skipped silently when the converted value is not an
        /// IEnumerable&lt;string&gt;. Mappings that share an id overwrite each other.
        /// </summary>
        private Dictionary<Guid, (string Name, IList<(string DistinguishedName, int EntryId)>)> ImportResourceMappings(
            IEnumerable<DirectoryClassRelationshipMapping> rmappings, IDirectoryEntry entry,
            IDirectoryImporterContext context)
        {
            _ = entry.DistinguishedName;
            var ret = new Dictionary<Guid, (string Name, IList<(string DistinguishedName, int EntryId)>)>();

            Func<string, (string DistinguishedName, Func<IDirectoryEntry> GetDirectoryEntry)>
                makeGetDirectoryEntry = default;
            // Used only with async look-ahead. It creates the entry on the context's task
            // scheduler and reads Guid and SchemaClassName inside that task, so those reads happen
            // before a consumer waits on task.Result.
            Task<IDirectoryEntry> maketask(string adn) =>
                context.StartTask(() =>
                {
                    var created = context.ImportContext.EntryFactory.Create(adn);
                    _ = created.Guid;
                    _ = created.SchemaClassName;
                    return created;
                });

            // Synchronous path: nothing is created until the loop below calls the returned
            // delegate, one entry at a time.
            makeGetDirectoryEntry = delegate (string adn)
            {
                return (adn, () => context.ImportContext.EntryFactory.Create(adn));
            };

            foreach (var mapping in rmappings)
            {
                var pm = mapping.PropertyMapping;
                var pn = pm.PropertyName;

                var id = mapping.ResourceAssociationId;

                var cname = pm.ConverterName;
                if (string.IsNullOrWhiteSpace(cname))
                {
                    _log.Error($"Error reading associated property \"{pn}\" ({id}), the converter is null or empty.");
                    continue;
                }

                var converter = _converters.GetConverter(cname);
                if (converter == null)
                {
                    _log.Error($"Error reading associated property \"{pn}\" ({id}), the converter \"{cname}\" cannot be found.");
                    continue;
                }

                var (isConverted, converted) = converter.TryConvert(pn, entry.Properties);
                if (!isConverted)
                {
                    _log.Error($"Failed to convert associations \"{pn}\" ({id}), using converter \"{cname}\".");
                    continue;
                }

                var assocDistinguishedNames = converted as IEnumerable<string>;
                if (assocDistinguishedNames is null)
                    continue;

                var imported = new List<(string DistinguishedName, int EntryId)>();
                // Registered before any member is processed, so an association whose members all
                // fail still produces an empty list, and later an empty array row.
                ret[id] = (pn, imported);

                IEnumerable<(string DistinguishedName, Func<IDirectoryEntry> GetDirectoryEntry)> enumerable;

                // In look-ahead mode a creation task starts for each distinguished name as the
                // sequence is enumerated. The sequence is bounded by MaxMemberLookAhead and the
                // cancellation token, and calling getdirentry blocks on that task's result.
                if (context.LookAheadSettings.UseAsyncLookAhead)
                    enumerable = new AsyncEnumerable<(string DistinguishedName, Func<IDirectoryEntry> GetDirectoryEntry)>(() =>
                      assocDistinguishedNames.Select(adn =>
                      {
                          Task<IDirectoryEntry> task = maketask(adn);
                          return (adn, (Func<IDirectoryEntry>)(() => task.Result));
                      }), context.LookAheadSettings.MaxMemberLookAhead, context.Cancel);
                else
                    enumerable = assocDistinguishedNames
                        .Select(makeGetDirectoryEntry);

                foreach (var (assocDN, getdirentry) in enumerable)
                {
                    // Set before the try so the log message has a name even if the failure comes
                    // before assignment.
                    var adn = "unknown";
                    try
                    {
                        adn = assocDN;
                        // The related entry is disposed when this iteration ends, after
                        // EnsureRelatedEntry has used it.
                        using var assocEntry = getdirentry();

                        _ = assocEntry.DistinguishedName;
                        var entryId = context.EnsureRelatedEntry(assocEntry);
                        // Only members that EnsureRelatedEntry resolves to an id are recorded. A
                        // null id drops the member from the association without logging.
                        if (entryId.HasValue)
                        {
                            imported.Add((assocDN, entryId.Value));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing member is logged and skipped, and the remaining members of the
                        // same association are still processed.
                        _log.Exception(ex, $"Failed to process \"{adn}\" for association \"{pn}\" ({id}).");
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns the ReferenceId of the resource it opened. Steps run in this order: start the
        /// resource, resolve the parent, import relationships, then write the data block. The
        /// resource context stays open until the method returns.
        /// </summary>
        public int Import(IDirectoryEntry entry, DirectoryClassMapping mappings, bool minimum,
            IDirectoryImporterContext context)
        {
            var path = entry.Path;
            var writer = context.ImportContext.Writer;
            _log.Verbose($"Importing directory entry from path \"{path}\" from domain \"{context.ImportContext.DnsName}\".");
            using var importResctx = writer.StartResource(entry.Guid, entry.Name);
            var contextid = importResctx.ReferenceId;
            importResctx.SetMinimum(minimum);

            int? parentid = null;
            // A parent is looked up only for container mappings, and only when the domain entry
            // has a distinguished name to compare against.
            if (mappings.IsContainer && !string.IsNullOrEmpty(context.DomainDirectoryEntry.DistinguishedName))
            {
                using var parent = entry.Parent;
                if (parent != null &&
                    !string.IsNullOrEmpty(parent.DistinguishedName))
                {
                    var currdn = new DistinguishedName(context.DomainDirectoryEntry.DistinguishedName);
                    var parentdn = new DistinguishedName(parent.DistinguishedName);

                    // Both domain names come from the DistinguishedName parser and are compared
                    // case-insensitively. A parent under another domain is logged and no parent
                    // reference is written.
                    if (StringComparer.OrdinalIgnoreCase.Equals(currdn.DomainDnsName, parentdn.DomainDnsName)) //ignore external domain parent
                    {
                        // This can import the parent before this entry's own data; a null result
                        // leaves the resource without a parent reference.
                        parentid = context.EnsureRelatedEntry(parent);
                    }
                    else
                    {
                        _log.Info($"Skipping \"{parent.Path}\" parent of \"{entry.Path}\" because it belongs to a domain other than the one we're importing \"{currdn.DomainDnsName}\".");
                    }
                }
            }

            if (parentid.HasValue)
            {
                importResctx.WriteParentReference(parentid.Value);
            }

            Dictionary<Guid, (string Name, IList<(string DistinguishedName, int EntryId)>)> rel = null;

            // Relationships are resolved only in full mode, and before StartData, so any related
            // entries this triggers are handled while this resource's data block is not yet open.
            if (!minimum)
            {
                var relations = mappings.RelationshipMappings;
                if (relations != null)
                {
                    rel = ImportResourceMappings(relations, entry, context);
                }
            }

            using (var datactx = importResctx.StartData(DataClasses.DirectoryEntryDataClassId))
            {
                // These two rows always come first, in every mode.
                datactx.WriteNameValueRow("id", entry.Guid);
                datactx.WriteNameValueRow("objectClass", entry.SchemaClassName);
                if (rel != null)
                {
                    foreach (var pr in rel.Values)
                    {
                        // One array row per association, named after its property mapping. Only
                        // members that received an entry id are listed.
                        datactx.WriteNameValueArrayRow(pr.Name, pr.Item2.Select(v => v.DistinguishedName));
                    }
                }

                {
                    // Minimum mode swaps in MinimumPropertyMappings, and a null list writes no
                    // property rows.
                    var propmappings = minimum ? mappings.MinimumPropertyMappings : mappings.PropertyMappings;
                    if (propmappings != null)
                    {
                        ImportData(propmappings, entry, datactx);
                    }
                }
            }

            return contextid;
        }
    }
}
