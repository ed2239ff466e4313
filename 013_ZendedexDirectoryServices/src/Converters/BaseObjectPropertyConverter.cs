/*
 * Base for converters that turn one property value into another type.
 */
using Zendedex.DirectoryServices.Clients;

namespace Zendedex.DirectoryServices.Converters
{
	public abstract class BaseObjectPropertyConverter
	{
		public abstract (bool IsConverted, object Value) TryConvert(object value);

		/// <summary>
		/// Looks the property up by name; a null entry gives (false, null), otherwise its Value
		/// goes to the subclass's TryConvert.
		/// </summary>
		public virtual (bool IsConverted, object Value) TryConvert(string propertyName, IPropertyCollection properties)
		{
			var propValue = properties[propertyName];
			if (propValue == null)
			{
				return (false, null);
			}

			var value = propValue.Value;
			return TryConvert(value);
		}
	}
}
