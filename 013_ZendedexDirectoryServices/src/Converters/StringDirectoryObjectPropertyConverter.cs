/*
 * Converts any value to its string form.
 */
using System;

namespace Zendedex.DirectoryServices.Converters
{
	public class StringDirectoryObjectPropertyConverter : BaseObjectPropertyConverter, IDirectoryObjectPropertyConverter
	{
		public string Name => "String";
		public Type ToType => typeof(string);

		protected StringDirectoryObjectPropertyConverter()
		{ }

		/// <summary>
		/// Always reports success, and a null value stays null rather than becoming empty text.
		/// </summary>
		public override (bool IsConverted, object Value) TryConvert(object value)
		{
			return (true, value?.ToString());
		}
	}
}
