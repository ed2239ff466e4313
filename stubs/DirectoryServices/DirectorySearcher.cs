// Stand-in for System.DirectoryServices (see LdifDirectory.cs).
using System.Collections.Specialized;
using System.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// A search of the directory under <see cref="SearchRoot"/>. Without a <see cref="PageSize"/>
    /// at most 1000 results come back (the server's page limit); with one, all of them.
    /// </summary>
    public class DirectorySearcher : IDisposable
    {
        public string Filter { get; set; } = "(objectClass=*)";

        public DirectoryEntry SearchRoot { get; set; }

        public SearchScope SearchScope { get; set; } = SearchScope.Subtree;

        public StringCollection PropertiesToLoad { get; } = new StringCollection();

        public int PageSize { get; set; }

        public SearchResultCollection FindAll()
        {
            if (SearchRoot == null)
                throw new InvalidOperationException("The search has no SearchRoot.");
            LdifEntry root = SearchRoot.Bound;
            var found = LdifDirectory.Current.Search(root, SearchScope, LdapFilter.Parse(Filter));
            if (PageSize <= 0)
                found = found.Take(LdifDirectory.MaxPageSize);
            string[] names = PropertiesToLoad.Cast<string>().ToArray();
            return new SearchResultCollection(found.Select(e => new SearchResult(SearchRoot.Open(e.Dn), e, names)).ToList());
        }

        public void Dispose()
        {
        }
    }
}
