/*
 * Extension methods that record facts about one file into data-class rows of its
 * ResourceInventory, each row's values held as numbered attributes or CDATA children c1, c2 and so
 * on. The sources are the first bytes of the file, its hash and size, a Mach-O header, selected
 * Info.plist keys and a raw signature. Each call that gets past its input checks appends a new
 * row, while the filehash.size resource key is written at most once per resource. A missing file,
 * a null header or a null property list adds nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Elderen;
using Elderen.Data.Contracts.Agent.Constants;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.FileInventory.MachO;

namespace Zendedex.Agent.FileInventory.Events
{
	internal static class ResourceInventoryExtensions
	{
		private static readonly Guid FileDetailsDataClassId = new Guid("da260dd8-a8da-4365-a674-fbffd5845ada");

		private static readonly Guid RawFileHeaderDataClassId = new Guid("d9b39f76-d2b5-4e39-a916-bd4ebbc96a2e");

		private static readonly Guid MachOHeaderDataClassId = new Guid("cffc8c48-a0a3-4314-a6b5-f819f9fdf866");

		private static readonly Guid InfoPListDataClassId = new Guid("df847523-46cc-4d8a-bc6c-d63407790549");

		private static readonly Guid RawDigitalSignatureDataClassId = new Guid("0430c012-f592-4ead-b21a-df137beb80f8");

		public static void AddRawFileHeader(this ResourceInventory fileResource, string filePath)
		{
			if (!File.Exists(filePath))
			{
				return;
			}
			// At most the first 256 bytes are kept; a 100-byte file yields 100 bytes, encoded to
			// 136 Base64 characters.
			byte[] buffer = new byte[256];
			int bytesRead;
			using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// A single Read may return fewer bytes than requested, so bytesRead, not the buffer
				// length, bounds the encoded part.
				bytesRead = fileStream.Read(buffer, 0, 256);
			}
			string base64Header = Convert.ToBase64String(buffer, 0, bytesRead);
			fileResource.ResourceData.DataClasses[RawFileHeaderDataClassId].AddRow().Element.Add(new XElement("c1", new XCData(base64Header)));
		}

		public static void AddHashInventory(this ResourceInventory fileInventory, FileHash fileHash, long fileSize)
		{
			// Writes the hash in three places: a row in the hash class, a combined hash-and-size
			// resource key, and a size row in the details class.
			ResourceDataClass resourceDataClass = fileInventory.ResourceData.DataClasses[DataClasses.Hash];
			// The additive attribute is set on every call; setting it again leaves one attribute
			// with the same value.
			resourceDataClass.Element.SetAttributeValue("additive", "true");
			ResourceDataClassRow resourceDataClassRow = resourceDataClass.AddRow();
			resourceDataClassRow.Element.SetAttributeValue("c1", fileHash.AlgorithmId);
			resourceDataClassRow.Element.SetAttributeValue("c2", fileHash.HashBase64);
			XElement resourceKeysElement = fileInventory.Resource.Element.Element("resourceKeys");
			if (resourceKeysElement == null)
			{
				resourceKeysElement = new XElement("resourceKeys");
				fileInventory.Resource.Element.Add(resourceKeysElement);
			}
			// The size key is looked up by name, so repeated calls for the same resource add it
			// only once and the first call's hash and size stay.
			XElement sizeKeyElement = (from el in resourceKeysElement.Elements("resourceKey")
			where (string)el.Attribute("name") == "filehash.size"
			select el).FirstOrDefault();
			if (sizeKeyElement == null)
			{
				// The key value is the hash in hex, a dot, then the size in bytes: hash bytes AB
				// CD with size 42 give a value like ABCD.42, with letter case set by
				// ConvertByteArrayToHexString.
				sizeKeyElement = new XElement("resourceKey",
					new XAttribute("name", "filehash.size"),
					new XAttribute("value", string.Format("{0}.{1}", Utility.Encoding.ConvertByteArrayToHexString(Convert.FromBase64String(fileHash.HashBase64)), fileSize)));
				resourceKeysElement.Add(sizeKeyElement);
			}
			// Each call adds a further details row with the size, even when the size key already
			// existed.
			fileInventory.ResourceData.DataClasses[FileDetailsDataClassId].AddRow().Element.SetAttributeValue("c1", fileSize);
		}

		public static void AddMachOHeader(this ResourceInventory fileInventory, MachHeader header)
		{
			if (header == null)
			{
				return;
			}
			// Enum fields are cast to uint so the attributes hold their numeric values rather than
			// enum names.
			ResourceDataClassRow resourceDataClassRow = fileInventory.ResourceData.DataClasses[MachOHeaderDataClassId].AddRow();
			resourceDataClassRow.Element.SetAttributeValue("c1", header.Magic);
			resourceDataClassRow.Element.SetAttributeValue("c2", (uint)header.CpuType);
			resourceDataClassRow.Element.SetAttributeValue("c3", (uint)header.CpuSubType);
			resourceDataClassRow.Element.SetAttributeValue("c4", (uint)header.FileType);
			resourceDataClassRow.Element.SetAttributeValue("c5", header.NumberOfCommands);
			resourceDataClassRow.Element.SetAttributeValue("c6", header.SizeOfCommands);
			resourceDataClassRow.Element.SetAttributeValue("c7", (uint)header.Flags);
		}

		public static void AddPropertyList(this ResourceInventory fileInventory, Zendedex.Agent.Common.PropertyLists.PropertyList propertyList)
		{
			if (propertyList == null)
			{
				return;
			}
			ResourceDataClassRow resourceDataClassRow = fileInventory.ResourceData.DataClasses[InfoPListDataClassId].AddRow();
			// Each lookup passes an empty-string default, and all eleven attributes c1 to c11 are
			// set in this fixed order whatever the lookups return.
			string bundleIdentifier = propertyList.GetValueForKey("CFBundleIdentifier", string.Empty);
			string bundleName = propertyList.GetValueForKey("CFBundleName", string.Empty);
			string bundleDisplayName = propertyList.GetValueForKey("CFBundleDisplayName", string.Empty);
			string bundleVersion = propertyList.GetValueForKey("CFBundleVersion", string.Empty);
			string bundleShortVersionString = propertyList.GetValueForKey("CFBundleShortVersionString", string.Empty);
			string bundlePackageType = propertyList.GetValueForKey("CFBundlePackageType", string.Empty);
			string bundleDevelopmentRegion = propertyList.GetValueForKey("CFBundleDevelopmentRegion", string.Empty);
			string bundleExecutable = propertyList.GetValueForKey("CFBundleExecutable", string.Empty);
			string minimumSystemVersion = propertyList.GetValueForKey("LSMinimumSystemVersion", string.Empty);
			string applicationCategoryType = propertyList.GetValueForKey("LSApplicationCategoryType", string.Empty);
			string humanReadableCopyright = propertyList.GetValueForKey("NSHumanReadableCopyright", string.Empty);
			resourceDataClassRow.Element.SetAttributeValue("c1", bundleIdentifier);
			resourceDataClassRow.Element.SetAttributeValue("c2", bundleName);
			resourceDataClassRow.Element.SetAttributeValue("c3", bundleDisplayName);
			resourceDataClassRow.Element.SetAttributeValue("c4", bundleVersion);
			resourceDataClassRow.Element.SetAttributeValue("c5", bundleShortVersionString);
			resourceDataClassRow.Element.SetAttributeValue("c6", bundlePackageType);
			resourceDataClassRow.Element.SetAttributeValue("c7", bundleDevelopmentRegion);
			resourceDataClassRow.Element.SetAttributeValue("c8", bundleExecutable);
			resourceDataClassRow.Element.SetAttributeValue("c9", minimumSystemVersion);
			resourceDataClassRow.Element.SetAttributeValue("c10", applicationCategoryType);
			resourceDataClassRow.Element.SetAttributeValue("c11", humanReadableCopyright);
		}

		public static void AddRawDigitalSignature(this ResourceInventory fileInventory, byte[] rawSignature, bool verified)
		{
			// A null signature makes Convert.ToBase64String throw ArgumentNullException before any
			// row is added; an empty array gives an empty CDATA value.
			string base64Signature = Convert.ToBase64String(rawSignature);
			ResourceDataClassRow resourceDataClassRow = fileInventory.ResourceData.DataClasses[RawDigitalSignatureDataClassId].AddRow();
			resourceDataClassRow.Element.Add(new XElement("c1", new XCData(base64Signature)));
			// The verification result is stored as 1 or 0.
			resourceDataClassRow.Element.SetAttributeValue("c2", verified ? 1 : 0);
		}
	}
}
