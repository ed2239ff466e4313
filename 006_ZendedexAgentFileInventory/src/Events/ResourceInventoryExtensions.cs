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

		private static readonly Guid RawDigitialSignatureClassId = new Guid("0430c012-f592-4ead-b21a-df137beb80f8");

		/// <summary>
		/// Stores at most the first 256 bytes as Base64 in a CDATA row, and a missing file adds
		/// nothing. A 10-byte file gives 16 Base64 characters.
		/// </summary>
		public static void AddRawFileHeader(this ResourceInventory fileResource, string filePath)
		{
			if (!File.Exists(filePath))
			{
				return;
			}
			byte[] array = new byte[256];
			int count;
			using (FileStream fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				// A single Read may return fewer bytes than requested, so count, not the buffer
				// length, bounds the encoded part.
				count = fileStream.Read(array, 0, 256);
			}
			string value = Convert.ToBase64String(array, 0, count);
			fileResource.ResourceData.DataClasses[ResourceInventoryExtensions.RawFileHeaderDataClassId].AddRow().Element.Add(new XElement("c1", new XCData(value)));
		}

		public static void AddHashInventory(this ResourceInventory fileInventory, FileHash fileHash, long fileSize)
		{
			ResourceDataClass resourceDataClass = fileInventory.ResourceData.DataClasses[DataClasses.Hash];
			resourceDataClass.Element.SetAttributeValue("additive", "true");
			ResourceDataClassRow resourceDataClassRow = resourceDataClass.AddRow();
			resourceDataClassRow.Element.SetAttributeValue("c1", fileHash.AlgorithmId);
			resourceDataClassRow.Element.SetAttributeValue("c2", fileHash.HashBase64);
			// Only the first call for a resource creates the size key. Its value is the hash bytes
			// in hex, a dot, then the file size.
			XElement xelement = fileInventory.Resource.Element.Element("resourceKeys");
			if (xelement == null)
			{
				xelement = new XElement("resourceKeys");
				fileInventory.Resource.Element.Add(xelement);
			}
			XElement xelement2 = (from el in xelement.Elements("resourceKey")
			where (string)el.Attribute("name") == "filehash.size"
			select el).FirstOrDefault<XElement>();
			if (xelement2 == null)
			{
				xelement2 = new XElement("resourceKey", new object[]
				{
					new XAttribute("name", "filehash.size"),
					new XAttribute("value", string.Format("{0}.{1}", Utility.Encoding.ConvertByteArrayToHexString(Convert.FromBase64String(fileHash.HashBase64)), fileSize))
				});
				xelement.Add(xelement2);
			}
			// A file-details row with the size is added on every call.
			fileInventory.ResourceData.DataClasses[ResourceInventoryExtensions.FileDetailsDataClassId].AddRow().Element.SetAttributeValue("c1", fileSize);
		}

		public static void AddMachOHeader(this ResourceInventory fileInventory, MachHeader header)
		{
			if (header == null)
			{
				return;
			}
			// Enum fields are written as uint so the columns hold the raw header numbers.
			ResourceDataClassRow resourceDataClassRow = fileInventory.ResourceData.DataClasses[ResourceInventoryExtensions.MachOHeaderDataClassId].AddRow();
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
			// Missing keys are written as empty strings, so all eleven columns are always set.
			ResourceDataClassRow resourceDataClassRow = fileInventory.ResourceData.DataClasses[ResourceInventoryExtensions.InfoPListDataClassId].AddRow();
			string valueForKey = propertyList.GetValueForKey("CFBundleIdentifier", string.Empty);
			string valueForKey2 = propertyList.GetValueForKey("CFBundleName", string.Empty);
			string valueForKey3 = propertyList.GetValueForKey("CFBundleDisplayName", string.Empty);
			string valueForKey4 = propertyList.GetValueForKey("CFBundleVersion", string.Empty);
			string valueForKey5 = propertyList.GetValueForKey("CFBundleShortVersionString", string.Empty);
			string valueForKey6 = propertyList.GetValueForKey("CFBundlePackageType", string.Empty);
			string valueForKey7 = propertyList.GetValueForKey("CFBundleDevelopmentRegion", string.Empty);
			string valueForKey8 = propertyList.GetValueForKey("CFBundleExecutable", string.Empty);
			string valueForKey9 = propertyList.GetValueForKey("LSMinimumSystemVersion", string.Empty);
			string valueForKey10 = propertyList.GetValueForKey("LSApplicationCategoryType", string.Empty);
			string valueForKey11 = propertyList.GetValueForKey("NSHumanReadableCopyright", string.Empty);
			resourceDataClassRow.Element.SetAttributeValue("c1", valueForKey);
			resourceDataClassRow.Element.SetAttributeValue("c2", valueForKey2);
			resourceDataClassRow.Element.SetAttributeValue("c3", valueForKey3);
			resourceDataClassRow.Element.SetAttributeValue("c4", valueForKey4);
			resourceDataClassRow.Element.SetAttributeValue("c5", valueForKey5);
			resourceDataClassRow.Element.SetAttributeValue("c6", valueForKey6);
			resourceDataClassRow.Element.SetAttributeValue("c7", valueForKey7);
			resourceDataClassRow.Element.SetAttributeValue("c8", valueForKey8);
			resourceDataClassRow.Element.SetAttributeValue("c9", valueForKey9);
			resourceDataClassRow.Element.SetAttributeValue("c10", valueForKey10);
			resourceDataClassRow.Element.SetAttributeValue("c11", valueForKey11);
		}

		/// <summary>
		/// rawSignature must not be null, because Convert.ToBase64String throws on null. c2 is 1
		/// when the signature is verified and 0 otherwise.
		/// </summary>
		public static void AddRawDigitalSignature(this ResourceInventory fileInventory, byte[] rawSignature, bool verified)
		{
			string value = Convert.ToBase64String(rawSignature);
			ResourceDataClassRow resourceDataClassRow = fileInventory.ResourceData.DataClasses[ResourceInventoryExtensions.RawDigitialSignatureClassId].AddRow();
			resourceDataClassRow.Element.Add(new XElement("c1", new XCData(value)));
			resourceDataClassRow.Element.SetAttributeValue("c2", verified ? 1 : 0);
		}
	}
}
