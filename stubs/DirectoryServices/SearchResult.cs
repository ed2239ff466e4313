// Stand-in for System.DirectoryServices (see LdifDirectory.cs).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices
{
    /// <summary>The results of <see cref="DirectorySearcher.FindAll"/>.</summary>
    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> _results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            _results = results;
        }

        /// <summary>
        /// Only enumeration is offered here; the real SearchResultCollection also has Count and an
        /// int indexer, so code that uses them builds only against the real class.
        /// </summary>
        public IEnumerator GetEnumerator() => _results.GetEnumerator();

        /// <summary>
        /// Dispose does nothing in this stub, while the real SearchResultCollection releases the
        /// unmanaged search handle its results came from.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>One object found: its path and the attributes asked for (all when none were), plus adspath.</summary>
    public class SearchResult
    {
        private readonly DirectoryEntry _entry;

        internal SearchResult(DirectoryEntry entry, LdifEntry found, string[] propertiesToLoad)
        {
            _entry = entry;
            Properties = new ResultPropertyCollection();
            IEnumerable<string> names = propertiesToLoad.Length == 0 ? found.AttributeNames : propertiesToLoad;
            foreach (string name in names)
            {
                var (returned, values) = found.Read(name);
                if (values.Count > 0)
                    Properties.Add(returned, values.ToArray());
            }
            Properties.Add("adspath", new object[] { entry.Path });
        }

        public string Path => _entry.Path;

        public ResultPropertyCollection Properties { get; }

        public DirectoryEntry GetDirectoryEntry() => _entry.Open(_entry.DistinguishedName);
    }

    /// <summary>The attributes of a <see cref="SearchResult"/>, keyed by lower-case name.</summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> _values = new Dictionary<string, ResultPropertyValueCollection>();

        internal void Add(string name, object[] values) => _values[name.ToLowerInvariant()] = new ResultPropertyValueCollection(values);

        public ICollection PropertyNames => _values.Keys.ToList();

        public int Count => _values.Count;

        public ResultPropertyValueCollection this[string name] =>
            _values.TryGetValue(name.ToLowerInvariant(), out var values) ? values : new ResultPropertyValueCollection(Array.Empty<object>());

        public bool Contains(string propertyName) => _values.ContainsKey(propertyName.ToLowerInvariant());
    }

    /// <summary>The values of one attribute of a <see cref="SearchResult"/>.</summary>
    public class ResultPropertyValueCollection : IEnumerable
    {
        private readonly object[] _values;

        internal ResultPropertyValueCollection(object[] values)
        {
            _values = values;
        }

        public int Count => _values.Length;

        public object this[int index] => _values[index];

        public IEnumerator GetEnumerator() => _values.GetEnumerator();
    }
}
