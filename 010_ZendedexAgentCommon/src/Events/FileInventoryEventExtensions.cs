/*
 * Adds file, folder and application bundle resources to an InventoryEvent, along with rows in the
 * event's own report and discovered-file data classes that point at them through resource
 * references. Every path to a resource goes through AddFileResourceByPath or
 * GetFolderResourceRefIdByPath, which first look for an existing resource for the path and add and
 * key a new one only when none exists, so repeated calls share one resource. AddResourceHashes
 * turns the hashes into resource type keys: SHA-1 on the hash key, up to five others on extra
 * keys.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Elderen.Data.Contracts.Agent.Constants;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Security.Cryptography.Algorithms;

namespace Zendedex.Agent.FileInventory.Events
{
	public static class InventoryEventExtensions
	{
		private static readonly Guid ReportFileInventoryDataClassId = new Guid("f636bda8-6429-4cab-a780-67a2d91e69d8");

		private static readonly Guid FolderResourceTypeId = new Guid("6c047641-9435-486b-aae6-40be0a559a1e");

		private static readonly Guid DiscoveredFileInventory = new Guid("4e846b85-a140-48f9-ae85-e3df47d7a748");

		private static readonly Guid ApplicationBundleResourceTypeId = new Guid("1d9eae8e-d6c0-4ffb-b4dc-ceb4ecfad657");

		/// <summary>
		/// Extra key names for non-SHA-1 hashes, used in this order; their count caps how many such
		/// hashes a resource keeps.
		/// </summary>
		private static readonly Guid[] Hash_AdditionalNames = new Guid[]
		{
			new Guid("{cf156747-98bc-4bfd-b211-8e922c44f787}"),
			new Guid("{b453fd57-5d5d-451c-931b-38747aa8bd1e}"),
			new Guid("{1c8241ac-cd81-433c-b71a-93318e636247}"),
			new Guid("{38666241-7c40-4f18-b21a-be6e7ffec54f}"),
			new Guid("{d36d59b3-9740-4330-a84e-dc6ffe3a4911}")
		};

		/// <summary>
		/// The filter string quotes the report spec GUID in its default dashed form.
		/// </summary>
		public static void AddReportFilter(this InventoryEvent inventoryEvent, Guid reportSpecId)
		{
			inventoryEvent.ThisResource.ResourceData.DataClasses[ReportFileInventoryDataClassId].AddFilter(string.Format("FilterGuid='{0}'", reportSpecId));
		}

		public static void AddFileReport(this InventoryEvent inventoryEvent, Guid reportSpecId, string fullFilePath, int folderResourceRefId, FileItem fileItem)
		{
			AddReport(inventoryEvent, reportSpecId, fullFilePath, folderResourceRefId, fileItem, ResourceTypes.File);
		}

		public static void AddAppBundleReport(this InventoryEvent inventoryEvent, Guid reportSpecId, string fullFilePath, int folderResourceRefId, FileItem fileItem)
		{
			AddReport(inventoryEvent, reportSpecId, fullFilePath, folderResourceRefId, fileItem, ApplicationBundleResourceTypeId);
		}

		private static void AddReport(this InventoryEvent inventoryEvent, Guid reportSpecId, string fullFilePath, int folderResourceRefId, FileItem fileItem, Guid resourceType)
		{
			// Row layout: c1 report spec, c4 file name, c2 file resource ref and c3 folder
			// resource ref.
			ResourceDataClassRow resourceDataClassRow = inventoryEvent.ThisResource.ResourceData.DataClasses[ReportFileInventoryDataClassId].AddRow();
			resourceDataClassRow.Element.SetAttributeValue("c1", reportSpecId);
			resourceDataClassRow.Element.SetAttributeValue("c4", fileItem.Name);
			ResourceInventory resourceInventory = inventoryEvent.AddResourceFromFileItem(fileItem, fullFilePath, resourceType);
			resourceDataClassRow.AddResourceRef("c2", resourceInventory.ResourceRef);
			resourceDataClassRow.AddResourceRef("c3", folderResourceRefId);
		}

		/// <summary>
		/// Returns the ref of the resource already registered for the path, or adds a folder
		/// resource keyed by hashes of the path text itself, not of any directory contents.
		/// </summary>
		public static int GetFolderResourceRefIdByPath(this InventoryEvent inventoryEvent, string directoryPath, IHashAlgorithmProvider hashAlgorithmProvider)
		{
			ResourceInventory resourceInventory = inventoryEvent.GetResource(directoryPath, null, null);
			if (resourceInventory != null)
			{
				return resourceInventory.ResourceRef;
			}
			IDictionary<Guid, string> allHashesForString = hashAlgorithmProvider.GetAllHashesForString(directoryPath);
			resourceInventory = inventoryEvent.AddResource(directoryPath, FolderResourceTypeId, directoryPath);
			AddResourceHashes(resourceInventory, from h in allHashesForString
			select new FileHash
			{
				AlgorithmId = h.Key.ToString(),
				HashBase64 = h.Value
			});
			return resourceInventory.ResourceRef;
		}

		public static void AddDiscoveredFile(this InventoryEvent inventoryEvent, string fullFilePath, int folderResourceRefId, FileItem fileItem)
		{
			inventoryEvent.AddDiscoveredResource(fullFilePath, folderResourceRefId, fileItem, ResourceTypes.File);
		}

		public static void AddDiscoveredAppBundle(this InventoryEvent inventoryEvent, string fullFilePath, int folderResourceRefId, FileItem fileItem)
		{
			inventoryEvent.AddDiscoveredResource(fullFilePath, folderResourceRefId, fileItem, ApplicationBundleResourceTypeId);
		}

		private static void AddDiscoveredResource(this InventoryEvent inventoryEvent, string fullFilePath, int folderResourceRefId, FileItem fileItem, Guid resourceType)
		{
			ResourceDataClassRow resourceDataClassRow = inventoryEvent.ThisResource.ResourceData.DataClasses[DiscoveredFileInventory].AddRow();
			resourceDataClassRow.Element.SetAttributeValue("c3", fileItem.Name);
			// The timestamp uses a fixed pattern with the invariant culture, so it reads the same
			// under any machine locale, with a 24-hour clock and no time zone.
			resourceDataClassRow.Element.SetAttributeValue("c4", fileItem.LastModified.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
			ResourceInventory resourceInventory = inventoryEvent.AddResourceFromFileItem(fileItem, fullFilePath, resourceType);
			resourceDataClassRow.AddResourceRef("c1", resourceInventory.ResourceRef);
			resourceDataClassRow.AddResourceRef("c2", folderResourceRefId);
		}

		public static ResourceInventory AddFileResource(this InventoryEvent inventoryEvent, FileItem fileItem, string fullFilePath)
		{
			return inventoryEvent.AddResourceFromFileItem(fileItem, fullFilePath, ResourceTypes.File);
		}

		public static ResourceInventory AddApplicationBundleResource(this InventoryEvent inventoryEvent, FileItem fileItem, string fullFilePath)
		{
			return inventoryEvent.AddResourceFromFileItem(fileItem, fullFilePath, ApplicationBundleResourceTypeId);
		}

		public static ResourceInventory AddFileResourceByPath(this InventoryEvent inventoryEvent, string fullFilePath, string fileName, IEnumerable<FileHash> fileHashes, Guid resourceType)
		{
			// An existing resource for the path is returned as is; populateResourceKeyData and the
			// hash keys are set only on a newly added one.
			ResourceInventory resourceInventory = inventoryEvent.GetResource(fullFilePath, resourceType, fileName);
			if (resourceInventory == null)
			{
				resourceInventory = inventoryEvent.AddResource(fullFilePath, resourceType, fileName);
				resourceInventory.Element.SetAttributeValue("populateResourceKeyData", true);
				AddResourceHashes(resourceInventory, fileHashes);
			}
			return resourceInventory;
		}

		private static ResourceInventory AddResourceFromFileItem(this InventoryEvent inventoryEvent, FileItem fileItem, string fullFilePath, Guid resourceType)
		{
			// Takes the name and hashes from the FileItem; everything else follows
			// AddFileResourceByPath.
			return inventoryEvent.AddFileResourceByPath(fullFilePath, fileItem.Name, fileItem.FileHashes, resourceType);
		}

		private static void AddResourceHashes(ResourceInventory resource, IEnumerable<FileHash> hashes)
		{
			// Throws for null or empty hashes, so every new resource gets at least one key; a
			// non-GUID AlgorithmId makes Guid.Parse throw below.
			if (hashes == null || hashes.Count() == 0)
			{
				throw new Exception("No hashes were provided, can't add file resource to event");
			}
			// Only the first SHA-1 entry goes on the Hash key; all entries with that algorithm ID
			// are then dropped from the rest.
			FileHash sha1Hash = hashes.Where(x => Guid.Parse(x.AlgorithmId) == HashAlgorithms.SHA1Id).FirstOrDefault();
			if (sha1Hash != null)
			{
				ResourceTypeKey resourceTypeKey = resource.Resource.ResourceTypeKeys[ResourceTypeKeys.Hash];
				resourceTypeKey.Create = true;
				resourceTypeKey.Element.SetAttributeValue("AlgorithmGuid", sha1Hash.AlgorithmId);
				resourceTypeKey.Element.SetAttributeValue("Hash", sha1Hash.HashBase64);
				// The filter is lazy and runs when the loop below enumerates it.
				hashes = from h in hashes
				where h.AlgorithmId != sha1Hash.AlgorithmId
				select h;
			}
			// Remaining hashes fill the extra keys in order, and the loop stops after the fifth:
			// SHA-1, SHA-256 and MD5 put SHA-256 on the first extra key and MD5 on the second, and
			// a sixth non-SHA-1 hash would be left out.
			int additionalNameIndex = 0;
			int additionalNameCount = Hash_AdditionalNames.Length;
			foreach (FileHash hash in hashes)
			{
				Guid name = Hash_AdditionalNames[additionalNameIndex];
				ResourceTypeKey additionalKey = resource.Resource.ResourceTypeKeys[name];
				additionalKey.Create = true;
				additionalKey.Element.SetAttributeValue("AlgorithmGuid", hash.AlgorithmId);
				additionalKey.Element.SetAttributeValue("Hash", hash.HashBase64);
				additionalNameIndex++;
				if (additionalNameIndex >= additionalNameCount)
				{
					break;
				}
			}
		}
	}
}
