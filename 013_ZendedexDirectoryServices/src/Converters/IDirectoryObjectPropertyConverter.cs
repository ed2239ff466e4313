/*
 * Declares the converter contract that the provider indexes by Name and ToType, and adds a
 * converter that reads a multi-valued property through a paged reader.
 */
namespace Zendedex.DirectoryServices.Converters
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Zendedex.DirectoryServices.Clients;

	public interface IDirectoryObjectPropertyConverter
	{
		string Name { get; }

		Type ToType { get; }

		(bool IsConverted, object Value) TryConvert(object value);

		(bool IsConverted, object Value) TryConvert(string propertyName, IPropertyCollection properties);
	}

	public class MembersDNDirectoryObjectPropertyConverter : IDirectoryObjectPropertyConverter
	{
		public string Name => "MembersDN";
		public Type ToType => typeof(IEnumerable<string>);

		/// <summary>
		/// Only the property-collection overload works here; this one always throws, so a caller
		/// holding a single value cannot use this converter.
		/// </summary>
		public (bool IsConverted, object Value) TryConvert(object value)
		{
			throw new NotSupportedException("Converting individual values is not supported with the MembersDN converter");
		}

		/// <summary>
		/// A missing reader or missing values gives (false, null). Otherwise each value's text,
		/// with nulls and blank strings removed, is returned as a string array.
		/// </summary>
		public (bool IsConverted, object Value) TryConvert(string propertyName, IPropertyCollection properties)
		{
			var reader = properties.GetPagedReader(propertyName);
			if (reader == null || reader.Values == null)
			{
				return (false, null);
			}

			var members = reader.Values.Select(v =>
			{
				if (v == null)
				{
					return null;
				}
				return v.ToString();
			}).Where(v => !string.IsNullOrWhiteSpace(v)).ToArray();
			return (true, members);
		}
	}
}
