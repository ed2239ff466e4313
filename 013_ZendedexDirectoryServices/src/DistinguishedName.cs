/*
 * Parses a distinguished name into an immutable list of (attribute, value) pairs with escapes
 * resolved, and renders it back with escaping. Parsing reads through DistinguishedNameTextReader,
 * which resolves escapes and flags them so that only real separators split components. ToString
 * runs each name and value through DistinguishedNameEscape.Escape. The DNS-style properties join
 * selected values with dots, and FromDomainDnsName builds names made only of DC components.
 */
namespace Zendedex.DirectoryServices
{
	using System;
	using System.Collections.Generic;
	using System.Collections.Immutable;
	using System.Linq;
	using System.Text;

	public sealed class DistinguishedName
	{
		private static readonly char[] _equals = new[] { '=' };
		private static readonly char[] _dot = new[] { '.' };
		private readonly IImmutableList<(string, string)> _parts;
		private const string _cn = "CN";
		private const string _dc = "DC";

		/// <summary>
		/// Joins the DC values in order, so "CN=Users,DC=corp,DC=example" gives "corp.example".
		/// </summary>
		public string DomainDnsName
		{
			get
			{
				var labels = _parts
					.Where(p => StringComparer.OrdinalIgnoreCase.Equals(p.Item1, _dc))
					.Select(p => p.Item2);

				return string.Join(".", labels);
			}
		}

		/// <summary>
		/// Also keeps CN values, so the same name gives "Users.corp.example".
		/// </summary>
		public string DnsName
		{
			get
			{
				var labels = _parts
					.Where(p => StringComparer.OrdinalIgnoreCase.Equals(p.Item1, _cn) || 
						StringComparer.OrdinalIgnoreCase.Equals(p.Item1, _dc))
					.Select(p => p.Item2);

				return string.Join(".", labels);
			}
		}

		public string Value => ToString();
		public IImmutableList<(string, string)> Parts => _parts;

		public DistinguishedName(string distinguishedName)
		{
			if (string.IsNullOrEmpty(distinguishedName))
			{
				throw new ArgumentException("distinguishedName cannot be null or empty", nameof(distinguishedName));
			}
			_parts = Parse(distinguishedName).ToImmutableList();
		}		

		private DistinguishedName(IImmutableList<(string, string)> parts)
		{
			_parts = parts;
		}

		public static DistinguishedName FromDomainDnsName(string domainDnsName)
		{
			if (string.IsNullOrEmpty(domainDnsName))
			{
				throw new ArgumentException("domainDnsName cannot be null or empty", nameof(domainDnsName));
			}
			// Empty labels are dropped, so "corp..example" gives DC=corp,DC=example.
			return new DistinguishedName(domainDnsName
				.Split(_dot, StringSplitOptions.RemoveEmptyEntries)
				.Select(p => (_dc, p))
				.ToImmutableList());
		}

		/// <summary>
		/// For example, "CN=a\, b,DC=x" reads the escaped comma as text and gives (CN, "a, b") and
		/// (DC, x).
		/// </summary>
		private IEnumerable<(string, string)> Parse(string distinguishedName)
		{
			var sb = new StringBuilder();
			var list = new List<(string, string)>();

			using (var reader = new DistinguishedNameTextReader(distinguishedName))
			{
				int i;
				while ((i = reader.Read()) != -1)
				{
					char ch = (char)i;
					// Only an unescaped comma splits components; an escaped one ("\," or "\2C")
					// belongs to the value.
					if (ch == ',' && !reader.IsEscaped)
					{
						// A collected component shorter than two characters is not added, and two
						// commas in a row add nothing.
						if (sb.Length > 1)
						{
							var name = sb.ToString();
							sb = new StringBuilder();
							// Splits at the first '=', so the value keeps any later (escaped) '='. A
							// component with no '=' gets an empty attribute name, and with
							// RemoveEmptyEntries "CN=" keeps "CN" as the value.
							var nameAndValue = name.Split(_equals, 2, StringSplitOptions.RemoveEmptyEntries);
							var part = nameAndValue.Length > 1 
								? (nameAndValue[0], nameAndValue[1]) 
								: (string.Empty, nameAndValue[0]);
							list.Add(part);
						}
					}
					else
					{
						sb.Append(ch);
					}
				}

				// Adds the last component, since no comma follows it.
				if (sb.Length > 1)
				{
					var name = sb.ToString();
					sb = new StringBuilder();
					var nameAndValue = name.Split(_equals, 2, StringSplitOptions.RemoveEmptyEntries);
					var part = nameAndValue.Length > 1
						? (nameAndValue[0], nameAndValue[1])
						: (string.Empty, nameAndValue[0]);
					list.Add(part);
				}
			}

			return list;
		}

		public override string ToString()
		{
			// Both sides are escaped, so the example above renders back as "CN=a\, b,DC=x".
			var components = _parts.Select(p => $"{DistinguishedNameEscape.Escape(p.Item1)}={DistinguishedNameEscape.Escape(p.Item2)}");

			return string.Join(",", components);
		}
	}
}
