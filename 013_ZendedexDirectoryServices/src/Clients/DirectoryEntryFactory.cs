/*
 * Creates IDirectoryEntry wrappers and makes each one bind before returning it, turning bind
 * failures into this library's exceptions. Both Create overloads go through EnsureBind.
 * CreateFactory2 and GetFactory2 hand Create2 to DirectoryEntryFactory2 so it can open entries by
 * path and credentials. FindDirectoryPartnerDistinguishedName asks a domain controller of the
 * domain for its serverReference.
 */
namespace Zendedex.DirectoryServices.Clients
{
	using System;
	using System.Net;
	using System.DirectoryServices.ActiveDirectory;
	using System.DirectoryServices;

	public class DirectoryEntryFactory : IDirectoryEntryFactory
	{
		private readonly Func<string, IDirectoryEntry, bool, IDirectorySearcher> _createEntrySearcherFunc;

		public DirectoryEntryFactory(Func<string, IDirectoryEntry, bool, IDirectorySearcher> createEntrySearcherFunc)
		{
			_createEntrySearcherFunc = createEntrySearcherFunc ?? throw new ArgumentNullException(nameof(createEntrySearcherFunc));
		}

		/// <summary>
		/// Reading DistinguishedName makes the inner entry bind to the directory, so a bad path or
		/// credential fails here rather than on a caller's first later property read. On a COM
		/// failure the entry is disposed before the exception is thrown, and path falls back to the
		/// entry's own Path for the message.
		/// </summary>
		private IDirectoryEntry EnsureBind(IDirectoryEntry entry, string path)
		{
			try
			{
				if (string.IsNullOrEmpty(path))
				{
					path = entry.Path;
				}

				_ = entry.DistinguishedName;
				return entry;
			}
			catch (DirectoryServicesCOMException dse)
			{
				entry.Dispose();
				// Extended error 8333 is reported as not found and every other COM error as a bind
				// failure; both carry the path.
				if (dse.ExtendedError == 8333)
				{
					throw new DirectoryEntryNotFoundException($"Unable to find directory object \"{path}\"", dse) { Path = path };
				}
				else
				{
					throw new DirectoryEntryBindException($"Unable to bind to directory object \"{path}\"", dse) { Path = path };
				}
			}
		}

		public IDirectoryEntry Create(string path, string userName, string password)
		{
			var entry = new DirectoryEntry(new System.DirectoryServices.DirectoryEntry(path, userName, password), _createEntrySearcherFunc);
			return EnsureBind(entry, path);
		}

		public IDirectoryEntry Create(System.DirectoryServices.DirectoryEntry entry)
		{
			var clientEntry = new DirectoryEntry(entry, _createEntrySearcherFunc);
			return EnsureBind(clientEntry, null);
		}

		public static string GetUserName(NetworkCredential credential)
		{
			// With Domain "corp" and UserName "svc" this gives "corp\svc"; a blank Domain leaves
			// the bare user name.
			return String.IsNullOrWhiteSpace(credential.Domain) ? credential.UserName : $"{credential.Domain}\\{credential.UserName}";
		}

		private IDirectoryEntry Create2((string path, string userName, string password) input)
		{
			return Create(input.path, input.userName, input.password);
		}

		public IDirectoryEntryFactory2 CreateFactory2(string dnsName, string userName, string password, string directoryPartnerDnsName, bool? useLdaps = null)
		{
			return new DirectoryEntryFactory2(Create2, dnsName, userName, password, directoryPartnerDnsName, useLdaps);
		}

		public IDirectoryEntryFactory2 GetFactory2(string dnsName, NetworkCredential credential, string directoryPartnerDnsName, bool? useLdaps = null)
		{
			return CreateFactory2(dnsName, GetUserName(credential), credential.Password, directoryPartnerDnsName, useLdaps);
		}

		public string FindDirectoryPartnerDistinguishedName(string dnsName, string userName, string password)
		{
			var context = new DirectoryContext(DirectoryContextType.Domain, dnsName, userName, password);
			using (var domain = Domain.GetDomain(context))
			using (var dc = domain.FindDomainController())
			using (var de = dc.GetDirectoryEntry())
			{
				var prop = de.Properties["serverReference"];
				var value = prop?.Value;
				return value?.ToString() ?? string.Empty;
			}
		}
	}
}
