/*
 * Wraps a System.DirectoryServices entry behind IDirectoryEntry, and most members pass straight
 * through to the inner entry. The property collection is given CreateEntrySearcher, so property
 * reads can get a searcher bound to this entry. That searcher comes through the delegate shared by
 * every wrapper made from this one, Parent included.
 */
namespace Zendedex.DirectoryServices.Clients
{
	using System;
	using System.DirectoryServices;
	using System.Security.Principal;

	public sealed class DirectoryEntry : IDirectoryEntry
	{
		private readonly System.DirectoryServices.DirectoryEntry _inner;
		private readonly Func<string, IDirectoryEntry, bool, IDirectorySearcher> _createEntrySearcherFunc;

		private IPropertyCollection _properties;

		public Guid Guid => _inner.Guid;
		public object NativeObject => _inner;
		public string DistinguishedName => Properties.TryGetValue("distinguishedName", string.Empty);
		public string SchemaClassName => _inner.SchemaClassName;
		public string Path => _inner.Path;
		public IDirectoryEntry Parent
		{
			get
			{
				// Each read builds a new wrapper, and the result is null when the inner entry has
				// no parent.
				var parent = _inner.Parent;
				if (parent != null)
				{
					return new DirectoryEntry(parent, _createEntrySearcherFunc);
				}
				return null;
			}
		}
		public string Name => _inner.Name;
		/// <summary>
		/// Created on the first read and reused afterwards; DistinguishedName and ObjectSid also
		/// read through this collection.
		/// </summary>
		public IPropertyCollection Properties => _properties ?? (_properties = new PropertyCollection(_inner.Properties, CreateEntrySearcher));		
		public SecurityIdentifier ObjectSid
		{
			get
			{
				var (isFound, propValue) = Properties.TryGetValue("objectSID");
				if (isFound && propValue != null && propValue.Count > 0) 
				{
					// Only the first value is used; a non-byte value, an empty or missing
					// property, or a non-Windows host all give null.
					if (propValue[0] is byte[] bytes && OperatingSystem.IsWindows()) // SecurityIdentifier is Windows-only
					{
						return new SecurityIdentifier(bytes, 0);
					}
				}
				return null;
			}
		}

		public DirectoryEntry(System.DirectoryServices.DirectoryEntry inner, Func<string, IDirectoryEntry, bool, IDirectorySearcher> createEntrySearcherFunc)
		{
			_inner = inner ?? throw new ArgumentNullException(nameof(inner));
			_createEntrySearcherFunc = createEntrySearcherFunc ?? throw new ArgumentNullException(nameof(createEntrySearcherFunc));
		}

		private IDirectorySearcher CreateEntrySearcher(string propertyName)
		{
			return _createEntrySearcherFunc(propertyName, this, false);
		}

		public void Dispose()
		{
			_inner.Dispose();
		}
	}
}
