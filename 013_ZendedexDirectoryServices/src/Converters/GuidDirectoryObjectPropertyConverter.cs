using System;

namespace Zendedex.DirectoryServices.Converters
{
	public class GuidDirectoryObjectPropertyConverter : BaseObjectPropertyConverter, IDirectoryObjectPropertyConverter
	{
		public string Name => "BinaryGUID";
		public Type ToType => typeof(Guid);

		public GuidDirectoryObjectPropertyConverter()
		{ }

		public override (bool IsConverted, object Value) TryConvert(object value)
		{
			// Needs at least 16 bytes; only the first 16 are taken as the Guid.
			if (!(value is byte[] bytes) || bytes.Length < 16)
			{
				return (false, null);
			}
			return (true, new Guid(bytes.AsSpan(0, 16)));
		}
	}
}
