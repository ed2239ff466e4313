using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Zendedex.DirectoryServices.Logging;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="DirectorySearcher" /> 
    /// </summary>
    public sealed class DirectorySearcher : IDirectorySearcher
    {
        /// <summary>
        /// Defines the _inner
        /// </summary>
        private readonly System.DirectoryServices.DirectorySearcher _inner;

        /// <summary>
        /// Defines the _createEntrySearcherFunc
        /// </summary>
        private readonly Func<string, IDirectoryEntry, bool, IDirectorySearcher> _createEntrySearcherFunc;

        /// <summary>
        /// Defines the _ownsSearchRoot
        /// </summary>
        private readonly bool _ownsSearchRoot;

        /// <summary>
        /// Gets the SearchRoot
        /// </summary>
        public IDirectoryEntry SearchRoot { get; }

        /// <summary>
        /// Gets the Domain
        /// </summary>
        public IDirectoryEntry Domain { get; }

        /// <summary>
        /// Gets the UsnAtCreation
        /// </summary>
        public long? UsnAtCreation { get; }

        /// <summary>
        /// Gets the InvocationIdAtCreation
        /// </summary>
        public Guid? InvocationIdAtCreation { get; }

        /// <summary>
        /// Gets the Filter
        /// </summary>
        public string Filter => _inner.Filter;

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectorySearcher"/> class.
        /// </summary>
        /// <param name="inner">The inner<see cref="System.DirectoryServices.DirectorySearcher"/></param>
        /// <param name="ownsSearchRoot">The ownsSearchRoot<see cref="bool"/></param>
        /// <param name="createEntrySearcherFunc">The createEntrySearcherFunc<see cref="Func{string, IDirectoryEntry, bool, IDirectorySearcher}"/></param>
        /// <param name="domain">The domain<see cref="IDirectoryEntry"/></param>
        /// <param name="currentUsn">The currentUsn<see cref="long?"/></param>
        /// <param name="currentInvocationId">The currentInvocationId<see cref="Guid?"/></param>
        public DirectorySearcher(System.DirectoryServices.DirectorySearcher inner, bool ownsSearchRoot,
            Func<string, IDirectoryEntry, bool, IDirectorySearcher> createEntrySearcherFunc,
            IDirectoryEntry domain, long? currentUsn,
            Guid? currentInvocationId)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _ownsSearchRoot = ownsSearchRoot;
            _createEntrySearcherFunc = createEntrySearcherFunc ?? throw new ArgumentNullException(nameof(createEntrySearcherFunc));
            // SearchRoot wraps the inner searcher's root, so whether it is disposed depends on
            // ownsSearchRoot.
            SearchRoot = new DirectoryEntry(inner.SearchRoot, _createEntrySearcherFunc);
            Domain = domain;
            UsnAtCreation = currentUsn;
            InvocationIdAtCreation = currentInvocationId;
        }

        /// <summary>
        /// The FindAll
        /// </summary>
        /// <returns>The <see cref="IEnumerable{IDirectorySearcherResult}"/></returns>
        public IEnumerable<IDirectorySearcherResult> FindAll()
        {
            // Each enumeration issues a new search; results are wrapped one by one as they are
            // enumerated, and the result collection is disposed when enumeration ends.
            using (var results = _inner.FindAll())
            {
                foreach (var r in results.OfType<SearchResult>())
                {
                    yield return new DirectorySearcherResult(r, _createEntrySearcherFunc);
                }
            }
        }

        /// <summary>
        /// The Dispose
        /// </summary>
        public void Dispose()
        {
            // The inner searcher goes first; the root is disposed only when owned, since a
            // borrowed root stays in use by its caller.
            _inner.Dispose();
            if (_ownsSearchRoot)
            {
                SearchRoot.Dispose();
            }
            // Domain is disposed whenever present, regardless of root ownership.
            Domain?.Dispose();
        }
    }
}
