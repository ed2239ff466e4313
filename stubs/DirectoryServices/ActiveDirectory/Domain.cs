// Stand-in for System.DirectoryServices (see ../LdifDirectory.cs): locating a domain controller.
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain = 0
    }

    public class DirectoryContext
    {
        /// <summary>
        /// The context type argument is not kept in this stub, while the real DirectoryContext
        /// exposes it as ContextType.
        /// </summary>
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            Name = name;
            UserName = username;
            Password = password;
        }

        public string Name { get; }

        public string UserName { get; }

        internal string Password { get; }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>A domain of the file (a domainDNS object), found by its DNS name.</summary>
    public class Domain : IDisposable
    {
        private readonly DirectoryContext _context;
        private readonly string _dn;

        private Domain(DirectoryContext context, string dn)
        {
            _context = context;
            _dn = dn;
        }

        public string Name => _context.Name;

        /// <summary>
        /// Looks the domain up among the domainDNS entries of LdifDirectory.Current and checks the
        /// credentials with its CheckBind, where the real GetDomain contacts a domain controller on
        /// the network.
        /// </summary>
        public static Domain GetDomain(DirectoryContext context)
        {
            LdifDirectory directory = LdifDirectory.Current;
            LdifEntry domain = directory.Entries.FirstOrDefault(e => e.HasClass("domainDNS")
                && string.Equals(LdifDirectory.DnsFromDn(e.Dn), context.Name, StringComparison.OrdinalIgnoreCase));
            if (domain == null)
                throw new ActiveDirectoryObjectNotFoundException($"The specified domain \"{context.Name}\" does not exist or cannot be contacted.");
            directory.CheckBind(context.Name, context.UserName, context.Password);
            return new Domain(context, domain.Dn);
        }

        /// <summary>The first server object of the configuration whose serverReference is an account of this domain.</summary>
        public DomainController FindDomainController()
        {
            LdifEntry server = LdifDirectory.Current.Entries.FirstOrDefault(e => e.HasClass("server")
                && e.Values("serverReference").OfType<string>().Any(r => r.EndsWith("," + _dn, StringComparison.OrdinalIgnoreCase)));
            if (server == null)
                throw new ActiveDirectoryObjectNotFoundException($"No domain controller was found for the domain \"{Name}\".");
            return new DomainController(server.Values("dNSHostName").FirstOrDefault() as string ?? Name, server.Dn, _context);
        }

        public void Dispose()
        {
        }
    }

    public class DomainController : IDisposable
    {
        private readonly string _serverDn;
        private readonly DirectoryContext _context;

        internal DomainController(string name, string serverDn, DirectoryContext context)
        {
            Name = name;
            _serverDn = serverDn;
            _context = context;
        }

        public string Name { get; }

        /// <summary>The domain controller's server object in the configuration (it holds serverReference).</summary>
        public DirectoryEntry GetDirectoryEntry() => new DirectoryEntry(DirectoryEntry.BuildPath(Name, _serverDn), _context.UserName, _context.Password);

        public void Dispose()
        {
        }
    }
}
