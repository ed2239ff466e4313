/*
 * Builds directory-import inventory events in chunks. Resources are added to the current
 * InventoryEvent, and a full chunk is handed to a completion callback before a fresh event is
 * started. Every chunk carries the same import id, a rising chunk index, and the domain id and DNS
 * name once set. Dispose sends the last chunk marked as final. Chunks go out only from SendIfFull
 * and Dispose, so the size limit holds only as far as SendIfFull is called between resources. The
 * nested contexts from StartResource, StartData, StartRow and StartAssociation write straight into
 * the event's XML, and their Dispose methods do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Xml.Linq;
using Zendedex.Agent.Common.Events;
using Elderen.Utils;
using Zendedex.Data.Contracts.Agent.DirectoryServices;
using Zendedex.DirectoryServices.Clients;
using Zendedex.Logging;
using static Zendedex.Data.Contracts.Agent.DirectoryServices.Constants.AssociationTypes;

using static Zendedex.DirectoryServices.Logging.LogDelegateExtensions;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public sealed class DirectoryImportEventWriter : IDirectoryImportEventWriter
    {
        /// <summary>
        /// Used when no maximum is given; any maximum must lie between 32 and 102400.
        /// </summary>
        private const int _defaultMaxEventResourceCount = 1536;
        private InventoryEvent _current;
        private readonly Action<InventoryEvent> _onEventComplete;
        private readonly int _maxEventResourceCount;
        private Guid _domainId;
        private string _domainDnsName;
        private int _chunkIndex;
        private readonly IApplicationLog _log;
        /// <summary>
        /// Maps object guid to its resource in the current chunk only; it is replaced at each
        /// flush, so lookups and duplicate handling never reach earlier chunks.
        /// </summary>
        private ConcurrentDictionary<Guid, ResourceInventory> _resourcesByObjectId = new ConcurrentDictionary<Guid, ResourceInventory>();

        /// <summary>
        /// Generated once per writer and stamped on every chunk.
        /// </summary>
        public Guid ImportId { get; } = Guid.NewGuid();

        public DirectoryImportEventWriter(IApplicationLog log, Action<InventoryEvent> onEventComplete, int? maxEventResourceCount)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _onEventComplete = onEventComplete ?? throw new ArgumentNullException(nameof(onEventComplete));
            _maxEventResourceCount = maxEventResourceCount ?? _defaultMaxEventResourceCount;
            // Example: null gives 1536, which passes; 16 or 200000 throws.
            if (_maxEventResourceCount < 32 || _maxEventResourceCount > 102400) throw new ArgumentException("max event count per check cannot be less than 32 or greater than 102400");
            _current = new InventoryEvent();
            // The first chunk gets the import id and index 0 here; domain attributes appear only
            // after WriteDomainId is called.
            WriteImportId();
            WriteChunkIndex();
        }

        public int? GetCurrentPageEntry(Guid objectId)
        {
            // Returns a reference only for objects started in the current chunk; after a flush,
            // earlier objects give null.
            return _resourcesByObjectId.TryGetValue(objectId, out ResourceInventory resource) ? resource.ResourceRef : default(int?);
        }

        private void WriteDomainId()
        {
            _current.Element.SetAttributeValue("domainId", _domainId.ToString());
            _current.Element.SetAttributeValue("domainDnsName", _domainDnsName);
        }

        public void WriteDomainId(Guid domainId, string dnsName)
        {
            // Stored so that Flush can stamp the same domain on every later chunk; this call
            // writes only the current one directly.
            _domainId = domainId;
            _domainDnsName = dnsName;
            WriteDomainId();
        }

        private void WriteImportId()
        {
            _current.Element.SetAttributeValue("importId", ImportId);
        }

        private void WriteChunkIndex()
        {
            _current.Element.SetAttributeValue("index", _chunkIndex);
        }

        private void Flush()
        {
            // The callback receives the finished event before the map and event are replaced. The
            // header is then rewritten with the incremented index, e.g. chunks 0, 1, 2 in order.
            _onEventComplete(_current);
            _resourcesByObjectId = new ConcurrentDictionary<Guid, ResourceInventory>();
            _current = new InventoryEvent();
            _chunkIndex++;
            WriteImportId();
            WriteChunkIndex();
            WriteDomainId();
        }

        public IDirectoryImportEventResourceContext StartResource(Guid id, string displayName)
        {
            // The display name goes to CleanXmlValue by ref before use; a true result logs a
            // warning quoting the value as it stands after the call.
            if (XmlUtils.CleanXmlValue(ref displayName)) _log.Warning($"Directory entry {{{id}}} \"{displayName}\" had an invalid character in its display name.");
            // Starting the same id twice in one chunk returns the existing resource, and the
            // second display name is ignored.
            var resource = _resourcesByObjectId.GetOrAdd(id, iid => _current.AddResource(iid.ToString(), displayName: displayName));
            return new DirectoryImportEventResourceContext(_log, resource.ResourceRef, resource);
        }

        private void MarkFinalChunk()
        {
            _current.Element.SetAttributeValue("finalChunk", "true");
        }

        public void Dispose()
        {
            // A writer that never added a resource and never flushed sends nothing. Example: after
            // two flushes with no new resources, index is 2, so an empty final chunk is still
            // sent.
            if (_resourcesByObjectId.Count == 0 && _chunkIndex == 0)
                return;
            MarkFinalChunk();
            Flush();
        }

        public int SendIfFull()
        {
            // Example with a limit of 1536: at 1535 nothing is sent and 1535 is returned; at 1536
            // the chunk is flushed and 1536 is still returned.
            var count = _resourcesByObjectId.Count;
            if (count >= _maxEventResourceCount)
                Flush();
            return count;
        }

        private sealed class DirectoryImportEventResourceDataRowContext : IDirectoryImportEventResourceDataRowContext
        {
            private readonly ResourceDataClassRow _row;

            public DirectoryImportEventResourceDataRowContext(ResourceDataClassRow row)
            {
                _row = row ?? throw new ArgumentNullException(nameof(row));
            }

            public void SetValue(string shortName, object value)
            {
                // A null value is written through DBNull.Value.ToString(), so the attribute is
                // present instead of being removed.
                _row.Element.SetAttributeValue(shortName, (value ?? DBNull.Value).ToString());
            }

            public void Dispose()
            {
            }
        }

        private sealed class DirectoryImportEventResourceDataContext : IDirectoryImportEventResourceDataContext
        {
            private readonly ResourceDataClass _data;
            private readonly IApplicationLog _log;

            public DirectoryImportEventResourceDataContext(IApplicationLog log, ResourceDataClass data)
            {
                _log = log ?? throw new ArgumentNullException(nameof(log));
                _data = data ?? throw new ArgumentNullException(nameof(data));
            }

            public IDirectoryImportEventResourceDataRowContext StartRow()
            {
                return new DirectoryImportEventResourceDataRowContext(_data.AddRow());
            }

            public void Dispose()
            {
            }

            /// <summary>
            /// A null value gives a row with only the name attribute, so a missing value differs
            /// from a present one.
            /// </summary>
            public void WriteNameValueRow(string name, object value)
            {
                var str = value?.ToString();
                if (XmlUtils.CleanXmlValue(ref str)) _log.Warning($"Named value \"{name}\" had an invalid XML character in value \"{str}\".");
                var row = _data.AddRow();
                row.Element.SetAttributeValue("n", name);
                if (value != null) row.Element.SetAttributeValue("v", str);
            }

            /// <summary>
            /// Each value becomes a child "v" element. Null values are skipped, and a null sequence
            /// leaves a row that has only the name.
            /// </summary>
            public void WriteNameValueArrayRow(string name, IEnumerable<object> values)
            {
                var row = _data.AddRow();
                row.Element.SetAttributeValue("n", name);
                if (values != null)
                {
                    foreach (var value in values)
                    {
                        var valueStr = value?.ToString();
                        if (XmlUtils.CleanXmlValue(ref valueStr)) _log.Warning($"Named value \"{name}\" had an invalid XML character in array value \"{valueStr}\".");
                        if (valueStr == null)
                            continue;
                        row.Element.Add(new XElement("v", valueStr));
                    }
                }
            }
        }

        private sealed class DirectoryImportAssociationContext : IDirectoryImportAssociationContext
        {
            private readonly ResourceAssociations _inner;

            public DirectoryImportAssociationContext(ResourceAssociations inner)
            {
                _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            }

            /// <summary>
            /// Writes a raw resource element with its type, adding "v" only when a value is given.
            /// </summary>
            public void Add(string type, object value)
            {
                var element = new XElement("resource");
                element.SetAttributeValue("type", type);
                if (value != null) element.SetAttributeValue("v", value.ToString());
                _inner.Element.Add(element);
            }

            public void AddReference(int id)
            {
                _inner.AddAssociation(id);
            }

            public void Dispose()
            {
            }
        }

        private sealed class DirectoryImportEventResourceContext : IDirectoryImportEventResourceContext
        {
            private readonly ResourceInventory _inventory;
            private readonly IApplicationLog _log;

            public DirectoryImportEventResourceContext(IApplicationLog log, int referenceId, ResourceInventory inventory)
            {
                _log = log ?? throw new ArgumentNullException(nameof(log));
                ReferenceId = referenceId;
                _inventory = inventory ?? throw new ArgumentNullException(nameof(inventory));
            }

            public void WriteParentReference(int id)
            {
                // Always writes into the ParentAssociationTypeId association of this resource.
                _inventory.ResourceData.ParentResourceAssociations[ParentAssociationTypeId].AddAssociation(id);
            }

            public int ReferenceId { get; }

            public IDirectoryImportEventResourceDataContext StartData(Guid id)
            {
                // Indexes the resource's data classes by id, then wraps the one found for row
                // writing.
                var dataClass = _inventory.ResourceData.DataClasses[id];
                return new DirectoryImportEventResourceDataContext(_log, dataClass);
            }

            public void SetMinimum(bool minimum)
            {
                // Only true writes the attribute; false leaves any earlier value in place.
                if (minimum)
                    _inventory.Element.SetAttributeValue("minimum", "true");
            }

            public IDirectoryImportAssociationContext StartAssociation(Guid associationTypeId, bool parent)
            {
                // The parent flag chooses between the parent and child association sets of this
                // resource.
                return new DirectoryImportAssociationContext(parent ? _inventory.ResourceData.ParentResourceAssociations[associationTypeId] : _inventory.ResourceData.ChildResourceAssociations[associationTypeId]);
            }

            public void Dispose()
            {
            }

            public void WriteIsDomain(bool isDomain)
            {
                if (isDomain) _inventory.Element.SetAttributeValue("isDomain", "true");
            }
        }
    }
}
