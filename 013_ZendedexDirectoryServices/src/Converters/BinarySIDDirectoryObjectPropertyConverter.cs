using System;
using System.Security.Principal;

namespace Zendedex.DirectoryServices.Converters
{
	public class BinarySIDDirectoryObjectPropertyConverter : BaseObjectPropertyConverter, IDirectoryObjectPropertyConverter
	{
		public string Name => "BinarySID";
		public Type ToType => typeof(SecurityIdentifier);

		protected BinarySIDDirectoryObjectPropertyConverter()
		{ }

		public override (bool IsConverted, object Value) TryConvert(object value)
		{
			(bool, SecurityIdentifier) converted = value is byte[] bytes
				? (true, new SecurityIdentifier(bytes, 0))
				: (false, null);

			return (converted.Item1, converted.Item2);
		}
	}
}
