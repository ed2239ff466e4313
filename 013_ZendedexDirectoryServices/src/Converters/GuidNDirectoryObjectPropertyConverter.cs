/*
 * Converts binary values to nullable Guids.
 */
using System;

namespace Zendedex.DirectoryServices.Converters
{
	public class GuidNDirectoryObjectPropertyConverter : BaseObjectPropertyConverter, IDirectoryObjectPropertyConverter
	{
		public string Name => "BinaryGUIDN";
		public Type ToType => typeof(Guid?);

		public GuidNDirectoryObjectPropertyConverter()
		{ }

		/// <summary>
		/// A 20-byte array gives a Guid built from its first 16 bytes; null, shorter arrays and
		/// other types succeed with null.
		/// </summary>
		public override (bool IsConverted, object Value) TryConvert(object value)
		{
			return value is byte[] bytes && bytes.Length >= 16
				? (true, new Guid(bytes.AsSpan(0, 16)))
				: (true, null);
		}
	}
}
