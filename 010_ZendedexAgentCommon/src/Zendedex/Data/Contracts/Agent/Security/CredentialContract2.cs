using System.Security;

namespace Zendedex.Data.Contracts.Agent.Security
{
    /// <summary>An account credential with its password decrypted (kept in memory only).</summary>
    public class CredentialContract2
    {
        public string UserName { get; set; }

        public SecureString Password { get; set; }
    }
}
