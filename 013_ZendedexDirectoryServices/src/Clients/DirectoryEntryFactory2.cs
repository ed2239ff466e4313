using Zendedex.DirectoryServices.Logging;
using System;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="DirectoryEntryFactory2" /> 
    /// </summary>
    public class DirectoryEntryFactory2 : IDirectoryEntryFactory2
    {
        /// <summary>
        /// Defines the _ldap
        /// </summary>
        public const string _ldap = @"LDAP://";

        /// <summary>
        /// Defines the _ldaps
        /// </summary>
        public const string _ldaps = @"LDAP://";

        /// <summary>
        /// Defines the _rootDSE
        /// </summary>
        public const string _rootDSE = @"rootDSE";

        /// <summary>
        /// Defines the _port
        /// </summary>
        public const int _port = 389;

        /// <summary>
        /// Defines the _sport
        /// </summary>
        public const int _sport = 636;

        /// <summary>
        /// Defines the _userName
        /// </summary>
        private readonly string _userName;

        /// <summary>
        /// Defines the _password
        /// </summary>
        private readonly string _password;

        /// <summary>
        /// Defines the _inner
        /// </summary>
        private readonly Func<(string path, string userName, string password), IDirectoryEntry> _inner;

        /// <summary>
        /// Gets the DnsName
        /// </summary>
        public string DnsName { get; }

        /// <summary>
        /// Gets the BasePath
        /// </summary>
        public string BasePath { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryEntryFactory2"/> class.
        /// </summary>
        /// <param name="inner">The inner<see cref="Func{(string path, string userName, string password), IDirectoryEntry}"/></param>
        /// <param name="dnsName">The dnsName<see cref="string"/></param>
        /// <param name="userName">The userName<see cref="string"/></param>
        /// <param name="password">The password<see cref="string"/></param>
        /// <param name="directoryPartnerDnsName">The directoryPartnerDnsName<see cref="string"/></param>
        /// <param name="useLdaps">The useLdaps<see cref="bool?"/></param>
        public DirectoryEntryFactory2(Func<(string path, string userName, string password), IDirectoryEntry> inner, string dnsName, string userName, string password, string directoryPartnerDnsName, bool? useLdaps = default(bool?))
        {
            // The three credential checks run before any field is set, so a rejected call leaves
            // no partly built factory; whitespace-only values count as missing.
            if (string.IsNullOrWhiteSpace(dnsName))
            {
                throw new ArgumentException(nameof(dnsName) + " cannot be null or empty", nameof(dnsName));
            }
            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentException(nameof(userName) + " cannot be null or empty", nameof(userName));
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException(nameof(password) + " cannot be null or empty", nameof(password));
            }
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            DnsName = dnsName;
            _userName = userName;
            _password = password;

            // Only useLdaps == true selects port 636; null and false both give 389.
            var port = _port;
            string proto;
            if (useLdaps == true)
            {
                proto = _ldap;
                port = _sport;
            }
            else
            {
                proto = _ldap;
                port = _port;
            }
            // A named domain controller takes precedence over the domain name; a blank or
            // whitespace partner name falls back to dnsName.
            var server = !string.IsNullOrWhiteSpace(directoryPartnerDnsName)
                ? directoryPartnerDnsName
                : dnsName;
            // A port is appended only when the server has no colon, so "dc1.example.com:3269" is
            // kept as given, while "dc1.example.com" becomes "dc1.example.com:389" by default.
            var serverWithPort = server.IndexOf(':') == -1
                ? $"{server}:{port}"
                : server;
            // BasePath has no trailing slash; Create adds the separator before the distinguished
            // name.
            BasePath = proto + serverWithPort;
        }

        /// <summary>
        /// The Create
        /// </summary>
        /// <param name="distinguishedName">The distinguishedName<see cref="string"/></param>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        public IDirectoryEntry Create(string distinguishedName)
        {
            var path = BasePath + "/" + LdapText.Escape(distinguishedName);
            return _inner((path, _userName, _password));
        }

        /// <summary>
        /// The CreateDomain
        /// </summary>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        public IDirectoryEntry CreateDomain()
        {
            // The domain root name comes from DnsName even when a partner server was chosen, so
            // the path targets that server but the domain's own naming context.
            var distinguishedName = NameUtils.GetDistinguishedNameFromDns(DnsName);
            return Create(distinguishedName);
        }

        /// <summary>
        /// The CreateRootDSE
        /// </summary>
        /// <returns>The <see cref="IDirectoryEntry"/></returns>
        public IDirectoryEntry CreateRootDSE()
        {
            // rootDSE goes through Create so it gets the same server, port and credentials as
            // every other entry.
            return Create(_rootDSE);
        }
    }
}
