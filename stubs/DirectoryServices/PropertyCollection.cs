// Stand-in for System.DirectoryServices (see LdifDirectory.cs).
using System.Collections;
using System.Linq;

namespace System.DirectoryServices
{
    /// <summary>The attributes of a bound <see cref="DirectoryEntry"/>, by name ignoring case; a missing one reads as empty.</summary>
    public class PropertyCollection
    {
        private readonly LdifEntry _entry;

        internal PropertyCollection(LdifEntry entry)
        {
            _entry = entry;
        }

        public ICollection PropertyNames => _entry.AttributeNames.ToList();

        public int Count => _entry.AttributeNames.Count();

        public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(propertyName, _entry.Read(propertyName).Values.ToArray());

        public bool Contains(string propertyName) => _entry.Read(propertyName).Values.Count > 0;
    }

    /// <summary>The values of one attribute of a <see cref="DirectoryEntry"/>.</summary>
    public class PropertyValueCollection : IEnumerable
    {
        private readonly object[] _values;

        internal PropertyValueCollection(string propertyName, object[] values)
        {
            PropertyName = propertyName;
            _values = values;
        }

        public string PropertyName { get; }

        public int Count => _values.Length;

        /// <summary>Null without values, the value when there is one, else all of them.</summary>
        public object Value => _values.Length == 0 ? null : _values.Length == 1 ? _values[0] : _values.ToArray();

        public object this[int index] => _values[index];

        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }
}
