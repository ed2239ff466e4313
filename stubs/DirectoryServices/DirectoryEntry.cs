// Stand-in for System.DirectoryServices (see LdifDirectory.cs).
using System.Linq;

namespace System.DirectoryServices
{
    /// <summary>
    /// An object of the directory at an ADSI path ("LDAP://server[:port]/DN", '/' in the DN written
    /// "\/"); bound (server, credentials, object) at the first read, as ADSI does.
    /// </summary>
    public class DirectoryEntry : IDisposable
    {
        private readonly string _userName;
        private readonly string _password;
        private LdifEntry _entry;

        public DirectoryEntry(string path, string username, string password)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
            _userName = username;
            _password = password;
            (Server, DistinguishedName) = ParsePath(path);
        }

        public string Path { get; }

        public Guid Guid => Bound.Values("objectGUID").FirstOrDefault() is byte[] bytes ? new Guid(bytes) : Guid.Empty;

        public string Name => Bound.Dn.Length == 0 ? string.Empty : LdifDirectory.SplitDn(Bound.Dn)[0];

        public string SchemaClassName => Bound.Values("objectClass").LastOrDefault() as string ?? string.Empty;

        public DirectoryEntry Parent
        {
            get
            {
                string parent = LdifDirectory.ParentDn(Bound.Dn);
                return parent == null ? null : new DirectoryEntry(BuildPath(Server, parent), _userName, _password);
            }
        }

        public PropertyCollection Properties => new PropertyCollection(Bound);

        internal string Server { get; }

        internal string DistinguishedName { get; }

        internal LdifEntry Bound
        {
            get
            {
                if (_entry == null)
                {
                    LdifDirectory directory = LdifDirectory.Current;
                    directory.CheckBind(Server, _userName, _password);
                    string dn = DistinguishedName.Length == 0 ? directory.Bind("rootDSE").Values("defaultNamingContext").FirstOrDefault() as string : DistinguishedName;
                    _entry = directory.Bind(dn);
                }
                return _entry;
            }
        }

        internal DirectoryEntry Open(string distinguishedName) => new DirectoryEntry(BuildPath(Server, distinguishedName), _userName, _password);

        internal static string BuildPath(string server, string distinguishedName) => "LDAP://" + server + "/" + distinguishedName.Replace("/", "\\/");

        private static (string Server, string Dn) ParsePath(string path)
        {
            const string prefix = "LDAP://";
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Unknown ADSI path \"{path}\": only LDAP:// paths are served.", nameof(path));
            string rest = path.Substring(prefix.Length);
            int slash = rest.IndexOf('/');
            return slash < 0 ? (rest, string.Empty) : (rest.Substring(0, slash), rest.Substring(slash + 1).Replace("\\/", "/"));
        }

        /// <summary>
        /// Does nothing in this stub, whereas the real class releases its bound ADSI object here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
