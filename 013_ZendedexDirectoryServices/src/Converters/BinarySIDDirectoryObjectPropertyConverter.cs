/*
 * Converts a binary security identifier value into a SecurityIdentifier.
 */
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

		/// <summary>
		/// Any byte array counts as converted, even off Windows where the returned Value is null;
		/// any other input gives (false, null).
		/// </summary>
		public override (bool IsConverted, object Value) TryConvert(object value)
		{
			return value is byte[] bytes
				? (true, OperatingSystem.IsWindows() ? new SecurityIdentifier(bytes, 0) : null) // SecurityIdentifier is Windows-only
				: (false, null);
		}
	}
}
