// Stand-in for System.DirectoryServices (see LdifDirectory.cs): LDAP search filters.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace System.DirectoryServices
{
    /// <summary>
    /// An RFC 4515 search filter: and, or, not, equality, presence, substrings, &gt;=, &lt;=, ~= (as
    /// equality) and the extensible matches 1.2.840.113556.1.4.803 (bitwise and) and .804 (bitwise
    /// or). Values compare ignoring case, numbers as numbers; objectCategory also matches the short
    /// name of its category ("person" matches "CN=Person,CN=Schema,...", "organizationalUnit"
    /// matches "CN=Organizational-Unit,...").
    /// </summary>
    internal abstract class LdapFilter
    {
        public abstract bool Matches(LdifEntry entry);

        public static LdapFilter Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                text = "(objectClass=*)";
            text = text.Trim();
            if (!text.StartsWith("(", StringComparison.Ordinal))
                text = "(" + text + ")";
            int position = 0;
            LdapFilter filter = ParseFilter(text, ref position);
            if (position != text.Length)
                throw Invalid(text);
            return filter;
        }

        private static ArgumentException Invalid(string text) => new ArgumentException($"The search filter \"{text}\" is invalid.");

        private static LdapFilter ParseFilter(string text, ref int position)
        {
            if (position >= text.Length || text[position] != '(')
                throw Invalid(text);
            position++;
            LdapFilter filter;
            char c = position < text.Length ? text[position] : ')';
            if (c == '&' || c == '|')
            {
                position++;
                var parts = new List<LdapFilter>();
                while (position < text.Length && text[position] == '(')
                    parts.Add(ParseFilter(text, ref position));
                filter = c == '&' ? new AndFilter(parts) : new OrFilter(parts);
            }
            else if (c == '!')
            {
                position++;
                filter = new NotFilter(ParseFilter(text, ref position));
            }
            else
            {
                int end = text.IndexOf(')', position);
                if (end < 0)
                    throw Invalid(text);
                filter = ParseItem(text.Substring(position, end - position), text);
                position = end;
            }
            if (position >= text.Length || text[position] != ')')
                throw Invalid(text);
            position++;
            return filter;
        }

        private static LdapFilter ParseItem(string item, string text)
        {
            int equals = item.IndexOf('=');
            if (equals <= 0)
                throw Invalid(text);
            string left = item.Substring(0, equals);
            string value = item.Substring(equals + 1);
            char op = '=';
            if (left.EndsWith(">", StringComparison.Ordinal) || left.EndsWith("<", StringComparison.Ordinal) || left.EndsWith("~", StringComparison.Ordinal))
            {
                op = left[left.Length - 1];
                left = left.Substring(0, left.Length - 1);
            }
            if (left.EndsWith(":", StringComparison.Ordinal))
            {
                string[] parts = left.TrimEnd(':').Split(':');
                return new BitwiseFilter(parts[0], parts.Length > 1 ? parts[1] : string.Empty, long.Parse(Unescape(value), CultureInfo.InvariantCulture));
            }
            if (op == '=' && value == "*")
                return new PresentFilter(left);
            if (op == '=' && value.Contains('*'))
                return new SubstringFilter(left, value.Split('*').Select(Unescape).ToArray());
            return new CompareFilter(left, op, Unescape(value));
        }

        /// <summary>Replaces the \XX escapes of a filter value (\2a is a literal *).</summary>
        private static string Unescape(string value)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length)
                {
                    bytes.Add(byte.Parse(value.Substring(i + 1, 2), NumberStyles.HexNumber));
                    i += 2;
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
                }
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>The values of the attribute as text; objectCategory also as its short name.</summary>
        protected static IEnumerable<string> Texts(LdifEntry entry, string attribute)
        {
            foreach (object value in entry.Values(attribute))
            {
                if (value is byte[] bytes)
                {
                    yield return Encoding.Latin1.GetString(bytes);
                    continue;
                }
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                yield return text;
                if (string.Equals(attribute, "objectCategory", StringComparison.OrdinalIgnoreCase) && text.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    yield return LdifDirectory.SplitDn(text)[0].Substring(3).Replace("-", string.Empty);
            }
        }

        private sealed class AndFilter : LdapFilter
        {
            private readonly List<LdapFilter> _parts;

            public AndFilter(List<LdapFilter> parts) => _parts = parts;

            public override bool Matches(LdifEntry entry) => _parts.All(p => p.Matches(entry));
        }

        private sealed class OrFilter : LdapFilter
        {
            private readonly List<LdapFilter> _parts;

            public OrFilter(List<LdapFilter> parts) => _parts = parts;

            public override bool Matches(LdifEntry entry) => _parts.Any(p => p.Matches(entry));
        }

        private sealed class NotFilter : LdapFilter
        {
            private readonly LdapFilter _inner;

            public NotFilter(LdapFilter inner) => _inner = inner;

            public override bool Matches(LdifEntry entry) => !_inner.Matches(entry);
        }

        private sealed class PresentFilter : LdapFilter
        {
            private readonly string _attribute;

            public PresentFilter(string attribute) => _attribute = attribute;

            public override bool Matches(LdifEntry entry) => entry.Values(_attribute).Count > 0;
        }

        private sealed class SubstringFilter : LdapFilter
        {
            private readonly string _attribute;
            private readonly string[] _pieces;

            public SubstringFilter(string attribute, string[] pieces)
            {
                _attribute = attribute;
                _pieces = pieces;
            }

            public override bool Matches(LdifEntry entry) => Texts(entry, _attribute).Any(Matches);

            private bool Matches(string text)
            {
                // pieces[0] is the start, the last piece the end, the others must follow in order.
                if (!text.StartsWith(_pieces[0], StringComparison.OrdinalIgnoreCase))
                    return false;
                int position = _pieces[0].Length;
                for (int i = 1; i < _pieces.Length - 1; i++)
                {
                    int found = text.IndexOf(_pieces[i], position, StringComparison.OrdinalIgnoreCase);
                    if (found < 0)
                        return false;
                    position = found + _pieces[i].Length;
                }
                string last = _pieces[_pieces.Length - 1];
                return text.Length - position >= last.Length && text.EndsWith(last, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class CompareFilter : LdapFilter
        {
            private readonly string _attribute;
            private readonly char _op;
            private readonly string _value;

            public CompareFilter(string attribute, char op, string value)
            {
                _attribute = attribute;
                _op = op;
                _value = value;
            }

            public override bool Matches(LdifEntry entry)
            {
                string value = string.Equals(_attribute, "objectCategory", StringComparison.OrdinalIgnoreCase) && !_value.Contains('=') ? _value.Replace("-", string.Empty) : _value;
                foreach (string text in Texts(entry, _attribute))
                {
                    int order;
                    // Unlike Active Directory, which orders values by the attribute's syntax, this
                    // stub compares any two values that both parse as integers as numbers. So
                    // (cn>=10) does not match a cn of "9", though a text comparison would put "9"
                    // after "10".
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)
                        && long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long wanted))
                        order = number.CompareTo(wanted);
                    else
                        order = string.Compare(text, value, StringComparison.OrdinalIgnoreCase);
                    if ((_op == '>' && order >= 0) || (_op == '<' && order <= 0) || ((_op == '=' || _op == '~') && order == 0))
                        return true;
                }
                return false;
            }
        }

        private sealed class BitwiseFilter : LdapFilter
        {
            private const string And = "1.2.840.113556.1.4.803";
            private const string Or = "1.2.840.113556.1.4.804";
            private readonly string _attribute;
            private readonly string _rule;
            private readonly long _mask;

            public BitwiseFilter(string attribute, string rule, long mask)
            {
                // Active Directory also accepts other matching rules, such as
                // 1.2.840.113556.1.4.1941 for membership through nested groups. This stub throws
                // ArgumentException for any rule but the two bitwise ones.
                if (rule != And && rule != Or)
                    throw new ArgumentException($"The matching rule \"{rule}\" is not supported.");
                _attribute = attribute;
                _rule = rule;
                _mask = mask;
            }

            public override bool Matches(LdifEntry entry) =>
                entry.Values(_attribute).Select(v => Convert.ToInt64(v, CultureInfo.InvariantCulture))
                    .Any(v => _rule == And ? (v & _mask) == _mask : (v & _mask) != 0);
        }
    }
}
