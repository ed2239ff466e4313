/*
 * Maps target types to conversion delegates that take a property's value array and report success
 * along with the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zendedex.DirectoryServices.Converters
{
	public static class ConverterDelegates
	{
		public static readonly IDictionary<Type, ConverterDelegate> Converters = new Dictionary<Type, ConverterDelegate>
		{
			{ typeof(string), ConvertString },
			{ typeof(Guid), ConvertGuid },
			{ typeof(Guid?), ConvertGuidN }
		};

		/// <summary>
		/// Joins every value with ';', turning nulls into empty text, so {"a", null, "b"} gives
		/// "a;;b". An empty array succeeds with an empty string, and a null array fails.
		/// </summary>
		public static (bool success, object result) ConvertString(object[] values)
		{
			return values != null
				? (true, string.Join(";", values.Select(v => v?.ToString() ?? string.Empty)))
				: (false, default);
		}

		public static (bool success, object result) ConvertGuid(object[] values)
		{
			if (values != null && values.Length > 0)
			{
				var value = values[0];
				if (value is byte[] bytes)
				{
					return (true, new Guid(bytes));
				}
				else if (value is string str)
				{
					return (true, new Guid(str));
				}
			}
			return (false, null);
		}

		/// <summary>
		/// Reads values the same way as ConvertGuid, but a missing, empty or unrecognised value
		/// succeeds with null instead of failing.
		/// </summary>
		public static (bool success, object result) ConvertGuidN(object[] values)
		{
			if (values != null && values.Length > 0)
			{
				var value = values[0];
				if (value is byte[] bytes)
				{
					return (true, new Guid(bytes));
				}
				else if (value is string str)
				{
					return (true, new Guid(str));
				}
			}

			return (true, null);
		}
	}
}
