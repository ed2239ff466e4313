/*
 * Adds file, application bundle and folder resources to an InventoryEvent, together with report,
 * filter and discovery rows that reference them. The file and bundle helpers differ only in
 * resource type or target data class, and all of them funnel into AddFileResourceByPath. That
 * method reuses a resource already on the event for the same path, type and name; otherwise it
 * adds one and stores its hashes as resource type keys. Folder resources are keyed by path alone
 * and hashed from the path string. Row helpers take a folder ref id such as the one
 * GetFolderResourceRefIdByPath returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderen.Data.Contracts.Agent.Constants;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Security.Cryptography.Algorithms;

namespace Zendedex.Agent.FileInventory.Events
{
    /// <summary>
    /// A set of extensions to make it easier to add file inventory report data to a report event.
    /// </summary>
    public static class InventoryEventExtensions
    {
        private static readonly Guid ReportFileInventoryDataClassId =
            new Guid("f636bda8-6429-4cab-a780-67a2d91e69d8");

        private static readonly Guid FolderResourceTypeId = new Guid("6c047641-9435-486b-aae6-40be0a559a1e");

        private static readonly Guid DiscoveredFileInventory = new Guid("4e846b85-a140-48f9-ae85-e3df47d7a748");

        private static readonly Guid ApplicationBundleResourceTypeId = new Guid("1d9eae8e-d6c0-4ffb-b4dc-ceb4ecfad657");

        /// <summary>
        /// Key type ids used in order for hashes other than SHA-1: the first extra hash goes under
        /// the first id, and so on. With five entries, any sixth or later extra hash is dropped.
        /// </summary>
        private static readonly Guid[] Hash_AdditionalNames = new[] {
            Guid.Parse("{cf156747-98bc-4bfd-b211-8e922c44f787}"),
            Guid.Parse("{b453fd57-5d5d-451c-931b-38747aa8bd1e}"),
            Guid.Parse("{1c8241ac-cd81-433c-b71a-93318e636247}"),
            Guid.Parse("{38666241-7c40-4f18-b21a-be6e7ffec54f}"),
            Guid.Parse("{d36d59b3-9740-4330-a84e-dc6ffe3a4911}"),
        };

        public static void AddReportFilter(this InventoryEvent inventoryEvent, Guid reportSpecId)
        {
            // The id is written in Guid's default hyphenated format inside single quotes.
            inventoryEvent.ThisResource.ResourceData.DataClasses[ReportFileInventoryDataClassId]
                .AddFilter($"FilterGuid='{reportSpecId}'");
        }

        public static void AddFileReport(this InventoryEvent inventoryEvent, Guid reportSpecId,
            string fullFilePath, int folderResourceRefId, FileHashCache.FileItem fileItem)
        {
            AddReport(inventoryEvent, reportSpecId, fullFilePath, folderResourceRefId, fileItem,
                ResourceTypes.File);
        }

        public static void AddAppBundleReport(this InventoryEvent inventoryEvent, Guid reportSpecId,
            string fullFilePath, int folderResourceRefId, FileHashCache.FileItem fileItem)
        {
            AddReport(inventoryEvent, reportSpecId, fullFilePath, folderResourceRefId, fileItem,
                ApplicationBundleResourceTypeId);
        }

        /// <summary>
        /// The resource is added or reused before the row references it, so several rows for the
        /// same file share one resource. Columns c1 and c4 hold the report spec id and file name,
        /// while c2 and c3 hold the file and folder resource references.
        /// </summary>
        private static void AddReport(this InventoryEvent inventoryEvent, Guid reportSpecId, string fullFilePath,
            int folderResourceRefId, FileHashCache.FileItem fileItem, Guid resourceType)
        {
            var row = inventoryEvent.ThisResource.ResourceData.DataClasses[ReportFileInventoryDataClassId].AddRow();
            row.Element.SetAttributeValue("c1", reportSpecId);
            row.Element.SetAttributeValue("c4", fileItem.Name);
            var fileResource = AddResourceFromFileItem(inventoryEvent, fileItem, fullFilePath, resourceType);
            row.AddResourceRef("c2", fileResource.ResourceRef);
            row.AddResourceRef("c3", folderResourceRefId);
        }

        /// <summary>
        /// Looks up a folder by path alone and creates it on a miss, using the path as both key and
        /// name. It hashes the path string with every algorithm the provider returns. Each key
        /// becomes AlgorithmId as text and must format as a Guid, because AddResourceHashes parses
        /// it back. A second call with the same path returns the same ref id.
        /// </summary>
        public static int GetFolderResourceRefIdByPath(this InventoryEvent inventoryEvent, string directoryPath,
            IHashAlgorithmProvider hashAlgorithmProvider)
        {
            var resource = inventoryEvent.GetResource(directoryPath);
            if (resource == null)
            {
                var hashes = hashAlgorithmProvider.GetAllHashesForString(directoryPath);
                resource = inventoryEvent.AddResource(directoryPath, FolderResourceTypeId, directoryPath);
                AddResourceHashes(resource, hashes.Select(h => new FileHashCache.FileHash
                {
                    AlgorithmId = h.Key.ToString(),
                    HashBase64 = h.Value
                }));
            }
            return resource.ResourceRef;
        }

        public static void AddDiscoveredFile(this InventoryEvent inventoryEvent, string fullFilePath,
            int folderResourceRefId, FileHashCache.FileItem fileItem)
        {
            AddDiscoveredResource(inventoryEvent, fullFilePath, folderResourceRefId, fileItem,
                ResourceTypes.File);
        }

        public static void AddDiscoveredAppBundle(this InventoryEvent inventoryEvent, string fullFilePath,
            int folderResourceRefId, FileHashCache.FileItem fileItem)
        {
            AddDiscoveredResource(inventoryEvent, fullFilePath, folderResourceRefId, fileItem,
                ApplicationBundleResourceTypeId);
        }

        /// <summary>
        /// Same pattern as AddReport but in the discovered data class: c3 holds the name, and c4
        /// holds the last-modified time as invariant 24-hour text with no time zone. The file and
        /// folder references go in c1 and c2.
        /// </summary>
        private static void AddDiscoveredResource(this InventoryEvent inventoryEvent, string fullFilePath,
            int folderResourceRefId, FileHashCache.FileItem fileItem, Guid resourceType)
        {
            var row = inventoryEvent.ThisResource.ResourceData.DataClasses[DiscoveredFileInventory].AddRow();
            row.Element.SetAttributeValue("c3", fileItem.Name);
            row.Element.SetAttributeValue("c4", fileItem.LastModified.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            var fileResource = AddResourceFromFileItem(inventoryEvent, fileItem, fullFilePath, resourceType);
            row.AddResourceRef("c1", fileResource.ResourceRef);
            row.AddResourceRef("c2", folderResourceRefId);
        }

        public static ResourceInventory AddFileResource(this InventoryEvent inventoryEvent,
            FileHashCache.FileItem fileItem, string fullFilePath)
        {
            return AddResourceFromFileItem(inventoryEvent, fileItem, fullFilePath, ResourceTypes.File);
        }

        public static ResourceInventory AddApplicationBundleResource(this InventoryEvent inventoryEvent,
            FileHashCache.FileItem fileItem, string fullFilePath)
        {
            return AddResourceFromFileItem(inventoryEvent, fileItem, fullFilePath, ApplicationBundleResourceTypeId);
        }

        /// <summary>
        /// Reuse is keyed on path, type and name. A new resource is flagged populateResourceKeyData
        /// and needs at least one hash; otherwise AddResourceHashes throws after the resource has
        /// already been added to the event.
        /// </summary>
        public static ResourceInventory AddFileResourceByPath(this InventoryEvent inventoryEvent,
            string fullFilePath, string fileName, IEnumerable<FileHashCache.FileHash> fileHashes, Guid resourceType)
        {
            var resource = inventoryEvent.GetResource(fullFilePath, resourceType, fileName);
            if (resource == null)
            {
                resource = inventoryEvent.AddResource(fullFilePath, resourceType, fileName);
                resource.Element.SetAttributeValue("populateResourceKeyData", true);
                AddResourceHashes(resource, fileHashes);
            }
            return resource;
        }

        private static ResourceInventory AddResourceFromFileItem(this InventoryEvent inventoryEvent,
            FileHashCache.FileItem fileItem, string fullFilePath, Guid resourceType)
        {
            return AddFileResourceByPath(inventoryEvent, fullFilePath, fileItem.Name, fileItem.FileHashes, resourceType);
        }

        /// <summary>
        /// A SHA-1 hash, when present, goes under the Hash key, and every other hash fills the
        /// Hash_AdditionalNames keys in order. For example, SHA-1 plus three others uses Hash and
        /// the first three extra ids. Seven non-SHA-1 hashes use all five extra ids, and the loop
        /// breaks before the last two.
        /// </summary>
        private static void AddResourceHashes(ResourceInventory resource, IEnumerable<FileHashCache.FileHash> hashes)
        {

            if (hashes == null || hashes.Count() == 0)
            {
                throw new Exception("No hashes were provided, can't add file resource to event");
            }

            // Guid.Parse throws on an AlgorithmId that is not Guid text; only the first SHA-1
            // entry is stored.
            var sha1Hash = hashes.Where(x => Guid.Parse(x.AlgorithmId) == HashAlgorithms.SHA1Id).FirstOrDefault();
            if (sha1Hash != null)
            {
                var tk = resource.Resource.ResourceTypeKeys[ResourceTypeKeys.Hash];
                tk.Create = true;
                tk.Element.SetAttributeValue("AlgorithmGuid", sha1Hash.AlgorithmId);
                tk.Element.SetAttributeValue("Hash", sha1Hash.HashBase64);
                // The comparison is on the raw AlgorithmId string, so every entry with exactly
                // that text is excluded from the extra keys.
                hashes = hashes.Where(h => h.AlgorithmId != sha1Hash.AlgorithmId);
            }

            var iHashAdditionalName = 0;
            var hashAdditionalNameCount = Hash_AdditionalNames.Length;
            foreach (var hash in hashes)
            {
                var guid = Hash_AdditionalNames[iHashAdditionalName];
                var tk = resource.Resource.ResourceTypeKeys[guid];
                tk.Create = true;
                tk.Element.SetAttributeValue("AlgorithmGuid", hash.AlgorithmId);
                tk.Element.SetAttributeValue("Hash", hash.HashBase64);
                iHashAdditionalName++;
                if (iHashAdditionalName >= hashAdditionalNameCount)
                {
                    break;
                }
            }
        }
    }
}
