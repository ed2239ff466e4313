// Stand-in for System.DirectoryServices (Active Directory over ADSI), for local runs and tests on
// machines without a directory: not a directory server, only the members of
// System.DirectoryServices that 013 (Zendedex.DirectoryServices) calls, answered from an LDIF file.
// The file is $DIRECTORY_STUB_LDIF, else directory/corp.example.ldif beside this assembly (a small
// sample domain); it is read again when it changes.
// What it does as Active Directory does: binds check the server name (the domain's DNS name or a
// dNSHostName in the file) and the credentials (userPassword of the account, when the file gives
// any), a missing object fails with extended error 8333, LDAP filters (RFC 4515, objectCategory
// short names, the bitwise matching rules), base/one-level/subtree scope (a subtree search does not
// enter another naming context), at most 1000 results without paging, at most 1500 values of an
// attribute unless read in ranges ("member;range=0-499", the last range answered as "N-*"), and a
// rootDSE built from the file (highestCommittedUSN is the largest uSNChanged).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace System.DirectoryServices
{
    /// <summary>The directory read from the LDIF file.</summary>
    internal sealed class LdifDirectory
    {
        public const int ErrorNoSuchObject = 8333;
        public const int MaxPageSize = 1000;
        public const int MaxValRange = 1500;

        private static readonly HashSet<string> _binaryAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "objectGUID", "objectSid", "invocationId" };
        private static readonly HashSet<string> _integerAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "userAccountControl", "sAMAccountType", "groupType", "instanceType" };
        private static readonly HashSet<string> _largeIntegerAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "uSNChanged", "uSNCreated" };
        private static readonly object _lock = new object();
        private static LdifDirectory _current;

        private readonly Dictionary<string, LdifEntry> _byDn = new Dictionary<string, LdifEntry>(StringComparer.OrdinalIgnoreCase);

        private LdifDirectory(string path, DateTime lastWrite)
        {
            Path = path;
            LastWrite = lastWrite;
        }

        public string Path { get; }

        public DateTime LastWrite { get; }

        public List<LdifEntry> Entries { get; } = new List<LdifEntry>();

        /// <summary>The directory of the current file, read again when the file has changed.</summary>
        public static LdifDirectory Current
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("DIRECTORY_STUB_LDIF");
                if (string.IsNullOrEmpty(path))
                    path = IO.Path.Combine(AppContext.BaseDirectory, "directory", "corp.example.ldif");
                path = IO.Path.GetFullPath(path);
                if (!File.Exists(path))
                    throw new DirectoryServicesCOMException($"The directory stand-in has no LDIF file \"{path}\".", unchecked((int)0x8007203A), 0);
                DateTime lastWrite = File.GetLastWriteTimeUtc(path);
                lock (_lock)
                {
                    if (_current == null || _current.Path != path || _current.LastWrite != lastWrite)
                        _current = Load(path, lastWrite);
                    return _current;
                }
            }
        }

        public LdifEntry Find(string dn) => dn != null && _byDn.TryGetValue(Normalize(dn), out LdifEntry entry) ? entry : null;

        /// <summary>The DNS names of the domains (domainDNS objects) in the file.</summary>
        public IEnumerable<string> DomainDnsNames => Entries.Where(e => e.HasClass("domainDNS")).Select(e => DnsFromDn(e.Dn));

        /// <summary>Throws as a bind does when the server is unknown or the credentials are refused.</summary>
        public void CheckBind(string server, string userName, string password)
        {
            string host = server.Split(':')[0];
            bool known = DomainDnsNames.Any(d => string.Equals(d, host, StringComparison.OrdinalIgnoreCase))
                || Entries.Any(e => e.Values("dNSHostName").Any(v => string.Equals(v as string, host, StringComparison.OrdinalIgnoreCase)));
            if (!known)
                throw new DirectoryServicesCOMException("The server is not operational.", unchecked((int)0x8007203A), 0);

            var accounts = Entries.Where(e => e.Values("userPassword").Any()).ToList();
            if (accounts.Count == 0)
                return;
            string name = userName ?? string.Empty;
            int slash = name.IndexOf('\\');
            if (slash >= 0)
                name = name.Substring(slash + 1);
            bool valid = accounts.Any(a =>
                (a.Values("sAMAccountName").Any(v => string.Equals(v as string, name, StringComparison.OrdinalIgnoreCase))
                    || a.Values("userPrincipalName").Any(v => string.Equals(v as string, name, StringComparison.OrdinalIgnoreCase)))
                && a.Values("userPassword").Any(v => (v as string) == password));
            if (!valid)
                throw new DirectoryServicesCOMException("The user name or password is incorrect.", unchecked((int)0x8007052E), 1326);
        }

        /// <summary>The entry at <paramref name="dn"/>, or the rootDSE for "rootDSE"; throws (8333) when there is none.</summary>
        public LdifEntry Bind(string dn)
        {
            if (string.Equals(dn, "rootDSE", StringComparison.OrdinalIgnoreCase))
                return RootDse();
            return Find(dn) ?? throw new DirectoryServicesCOMException("There is no such object on the server.", unchecked((int)0x80072030), ErrorNoSuchObject);
        }

        /// <summary>The entries in <paramref name="scope"/> of <paramref name="baseEntry"/> that match <paramref name="filter"/>, in file order.</summary>
        public IEnumerable<LdifEntry> Search(LdifEntry baseEntry, SearchScope scope, LdapFilter filter)
        {
            IEnumerable<LdifEntry> candidates;
            if (scope == SearchScope.Base || baseEntry.Dn.Length == 0)
                candidates = new[] { baseEntry };
            else if (scope == SearchScope.OneLevel)
                candidates = Entries.Where(e => string.Equals(ParentDn(e.Dn), baseEntry.Dn, StringComparison.OrdinalIgnoreCase));
            else
                candidates = Entries.Where(e => IsInSubtree(e, baseEntry));
            return candidates.Where(filter.Matches);
        }

        private bool IsInSubtree(LdifEntry entry, LdifEntry baseEntry)
        {
            // Walks up to the base; another naming context's head (instanceType bit 1) on the way
            // ends the subtree, as a search of the domain does not return the configuration.
            string dn = entry.Dn;
            while (dn != null)
            {
                if (string.Equals(dn, baseEntry.Dn, StringComparison.OrdinalIgnoreCase))
                    return true;
                if (Find(dn)?.IsNamingContextHead == true)
                    return false;
                dn = ParentDn(dn);
            }
            return false;
        }

        private LdifEntry RootDse()
        {
            var root = new LdifEntry(string.Empty);
            LdifEntry domain = Entries.FirstOrDefault(e => e.HasClass("domainDNS"));
            LdifEntry dsa = Entries.FirstOrDefault(e => e.HasClass("nTDSDSA"));
            long highest = Entries.SelectMany(e => e.Values("uSNChanged")).Select(Convert.ToInt64).DefaultIfEmpty(0).Max();
            if (domain != null)
            {
                root.Add("defaultNamingContext", domain.Dn);
                root.Add("rootDomainNamingContext", domain.Dn);
                root.Add("configurationNamingContext", "CN=Configuration," + domain.Dn);
            }
            if (dsa != null)
                root.Add("dsServiceName", dsa.Dn);
            root.Add("highestCommittedUSN", highest.ToString());
            return root;
        }

        /// <summary>"DC=corp,DC=example" gives "corp.example".</summary>
        public static string DnsFromDn(string dn) =>
            string.Join(".", SplitDn(dn).Where(r => r.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).Select(r => r.Substring(3)));

        /// <summary>The DN without its first RDN; null for a single RDN or the empty DN.</summary>
        public static string ParentDn(string dn)
        {
            List<string> rdns = SplitDn(dn);
            return rdns.Count <= 1 ? null : string.Join(",", rdns.Skip(1));
        }

        /// <summary>The RDNs of a DN, split at the commas that are not escaped.</summary>
        public static List<string> SplitDn(string dn)
        {
            var rdns = new List<string>();
            if (string.IsNullOrEmpty(dn))
                return rdns;
            var current = new StringBuilder();
            for (int i = 0; i < dn.Length; i++)
            {
                char c = dn[i];
                if (c == '\\' && i + 1 < dn.Length)
                {
                    current.Append(c).Append(dn[++i]);
                }
                else if (c == ',')
                {
                    rdns.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            rdns.Add(current.ToString().Trim());
            return rdns;
        }

        private static string Normalize(string dn) => string.Join(",", SplitDn(dn));

        private static LdifDirectory Load(string path, DateTime lastWrite)
        {
            var directory = new LdifDirectory(path, lastWrite);
            var lines = new List<string>();
            foreach (string raw in File.ReadAllLines(path))
            {
                // A line starting with one space continues the previous one (RFC 2849).
                if (raw.StartsWith(" ", StringComparison.Ordinal) && lines.Count > 0)
                    lines[lines.Count - 1] += raw.Substring(1);
                else
                    lines.Add(raw);
            }

            LdifEntry entry = null;
            foreach (string line in lines)
            {
                if (line.StartsWith("#", StringComparison.Ordinal) || line.StartsWith("version:", StringComparison.Ordinal))
                    continue;
                if (line.Trim().Length == 0)
                {
                    entry = null;
                    continue;
                }
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    throw new InvalidDataException($"{path}: not an LDIF line: \"{line}\".");
                string name = line.Substring(0, colon);
                bool base64 = colon + 1 < line.Length && line[colon + 1] == ':';
                string text = line.Substring(colon + (base64 ? 2 : 1)).Trim();
                byte[] bytes = base64 ? Convert.FromBase64String(text) : null;
                if (string.Equals(name, "dn", StringComparison.OrdinalIgnoreCase))
                {
                    entry = new LdifEntry(Normalize(base64 ? Encoding.UTF8.GetString(bytes) : text));
                    directory.Entries.Add(entry);
                    directory._byDn[entry.Dn] = entry;
                    entry.Add("distinguishedName", entry.Dn);
                    continue;
                }
                if (entry == null)
                    throw new InvalidDataException($"{path}: attribute \"{name}\" before any dn.");
                if (_binaryAttributes.Contains(name))
                    entry.Add(name, bytes ?? Convert.FromHexString(text));
                else if (_integerAttributes.Contains(name))
                    entry.Add(name, int.Parse(text));
                else if (_largeIntegerAttributes.Contains(name))
                    entry.Add(name, long.Parse(text));
                else
                    entry.Add(name, base64 ? Encoding.UTF8.GetString(bytes) : text);
            }
            return directory;
        }
    }

    /// <summary>One object: its DN and its attributes (names as in the file, looked up ignoring case).</summary>
    internal sealed class LdifEntry
    {
        private readonly Dictionary<string, (string Name, List<object> Values)> _attributes =
            new Dictionary<string, (string Name, List<object> Values)>(StringComparer.OrdinalIgnoreCase);

        public LdifEntry(string dn)
        {
            Dn = dn;
        }

        public string Dn { get; }

        /// <summary>The attribute names with values, as written; userPassword is never read back.</summary>
        public IEnumerable<string> AttributeNames => _attributes.Values.Select(a => a.Name).Where(n => !string.Equals(n, "userPassword", StringComparison.OrdinalIgnoreCase));

        public bool IsNamingContextHead => Values("instanceType").OfType<int>().Any(v => (v & 1) != 0);

        public void Add(string name, object value)
        {
            if (!_attributes.TryGetValue(name, out var attribute))
                _attributes[name] = attribute = (name, new List<object>());
            attribute.Values.Add(value);
        }

        public IReadOnlyList<object> Values(string name) =>
            _attributes.TryGetValue(name, out var attribute) ? attribute.Values : (IReadOnlyList<object>)Array.Empty<object>();

        public bool HasClass(string objectClass) => Values("objectClass").Any(v => string.Equals(v as string, objectClass, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The values a read of <paramref name="requested"/> returns, and the name they come back
        /// under: at most 1500 for a plain name; for "attr;range=low-high" the values low..high,
        /// under "attr;range=low-*" when they reach the last one.
        /// </summary>
        public (string Name, IReadOnlyList<object> Values) Read(string requested)
        {
            int semicolon = requested.IndexOf(";range=", StringComparison.OrdinalIgnoreCase);
            if (semicolon < 0)
            {
                IReadOnlyList<object> all = string.Equals(requested, "userPassword", StringComparison.OrdinalIgnoreCase) ? Array.Empty<object>() : Values(requested);
                return (requested, all.Count > LdifDirectory.MaxValRange ? all.Take(LdifDirectory.MaxValRange).ToList() : all);
            }

            string name = requested.Substring(0, semicolon);
            string[] bounds = requested.Substring(semicolon + ";range=".Length).Split('-');
            IReadOnlyList<object> values = Values(name);
            int low = int.Parse(bounds[0]);
            int high = bounds[1] == "*" ? int.MaxValue : int.Parse(bounds[1]);
            if (low >= values.Count)
                return (requested, Array.Empty<object>());
            high = Math.Min(high, low + LdifDirectory.MaxValRange - 1);
            bool last = high >= values.Count - 1;
            var slice = values.Skip(low).Take((last ? values.Count - 1 : high) - low + 1).ToList();
            return ($"{name};range={low}-{(last ? "*" : high.ToString())}", slice);
        }
    }
}
