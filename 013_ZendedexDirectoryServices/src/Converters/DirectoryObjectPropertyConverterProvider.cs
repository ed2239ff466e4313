/*
 * Looks up property converters by name or by target type and runs them. resolveAllAction is asked
 * for every IDirectoryObjectPropertyConverter, and OfType drops any object of another type. The
 * remaining converters are filed into two dictionaries held in a SafeLazy, whose Value every
 * lookup reads. A missing converter is not an error: lookups return null and TryConvert returns
 * (false, null).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderen;

namespace Zendedex.DirectoryServices.Converters
{
	public class DirectoryObjectPropertyConverterProvider : IDirectoryObjectPropertyConverterProvider
	{
		private readonly Func<Type, IEnumerable<object>> _resolveAllAction;
		private readonly SafeLazy<Converters> _converters;

		public DirectoryObjectPropertyConverterProvider(Func<Type, IEnumerable<object>> resolveAllAction)
		{
			_resolveAllAction = resolveAllAction ?? throw new ArgumentNullException(nameof(resolveAllAction));
			_converters = new SafeLazy<Converters>(() =>
			{
				var converters = new Converters();
				var resolvedConverters = _resolveAllAction(typeof(IDirectoryObjectPropertyConverter))
					.OfType<IDirectoryObjectPropertyConverter>();
				foreach (var converter in resolvedConverters)
				{
					// A later converter with the same Name or ToType replaces an earlier one.
					// Names compare ignoring case, so "binaryguid" finds the "BinaryGUID"
					// converter.
					converters._byName[converter.Name] = converter;
					converters._byType[converter.ToType] = converter;
				}

				return converters;
			});
		}

		public IDirectoryObjectPropertyConverter GetConverter(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				throw new ArgumentException("name cannot be null or empty", nameof(name));
			}

			_converters.Value._byName.TryGetValue(name, out var converter);
			return converter;
		}

		public IDirectoryObjectPropertyConverter GetConverter(Type type)
		{
			if (type == null)
			{
				throw new ArgumentNullException(nameof(type));
			}

			_converters.Value._byType.TryGetValue(type, out var converter);
			return converter;
		}

		/// <summary>
		/// A null or empty converterName throws from GetConverter rather than returning (false,
		/// null).
		/// </summary>
		public (bool success, object value) TryConvert(object value, string converterName)
		{
			var converter = GetConverter(converterName);
			if (converter != null)
			{
				return converter.TryConvert(value);
			}
			return (false, null);
		}

		public (bool success, object value) TryConvert(object value, Type toType)
		{
			var converter = GetConverter(toType);
			if (converter != null)
			{
				return converter.TryConvert(value);
			}
			return (false, null);
		}

		private sealed class Converters
		{
			public readonly Dictionary<string, IDirectoryObjectPropertyConverter> _byName;
			public readonly Dictionary<Type, IDirectoryObjectPropertyConverter> _byType;

			public Converters()
			{
				_byName = new Dictionary<string, IDirectoryObjectPropertyConverter>(StringComparer.OrdinalIgnoreCase);
				_byType = new Dictionary<Type, IDirectoryObjectPropertyConverter>();
			}
		}
	}
}
