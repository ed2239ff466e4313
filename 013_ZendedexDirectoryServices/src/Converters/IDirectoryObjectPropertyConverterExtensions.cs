/*
 * Adds a string-returning wrapper around the provider's named conversion.
 */
namespace Zendedex.DirectoryServices.Converters
{
	public static class IDirectoryObjectPropertyConverterExtensions
	{
		/// <summary>
		/// Falls back to defaultValue when the conversion fails or yields null; otherwise returns
		/// the result's ToString().
		/// </summary>
		public static string TryConvertString(this IDirectoryObjectPropertyConverterProvider prov, object value, string converterName, string defaultValue)
		{
			var (isConverted, converted) = prov.TryConvert(value, converterName);
			if (!isConverted || converted == null)
			{
				return defaultValue;
			}
			return converted.ToString();
		}
	}
}
