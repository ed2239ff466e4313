/*
 * Stores and reads back the password of one fixed local service account through the client item
 * manager, keyed by a constant Guid. AddToClientItemDatabase saves a Base64 SHA-256 digest of the
 * UTF-8 password together with an RSA encryption of it made with the agent certificate.
 * GetPassword decrypts that stored value with the same certificate. Exists depends only on a
 * non-empty encrypted password being stored, and IsSupported also needs Valid, which callers set.
 */
namespace Zendedex.Agent.LocalSecurity.Accounts;

using System;
using System.Security.Cryptography;
using System.Text;
using Elderen;
using Elderen.Extensions;
using Elderen.Security.Cryptography;
using Zendedex.Extensions;
using Common;
using Common.ClientItems;
using Common.Runtime;
using Unity;
using RSA = Elderen.Security.Cryptography.RSA;

[Export(typeof(IServiceAccount))]
public sealed class ServiceAccount : IServiceAccount
{
    public IClientItemManager ClientItemManager { get; private set; }

    /// <summary>
    /// Each read queries the client item manager again; nothing is cached.
    /// </summary>
    public bool ExistsInClientItemDatabase => !string.IsNullOrEmpty(ClientItemManager.GetEncryptedClientPassword(Guid));

    public bool Exists => ExistsInClientItemDatabase;

    public string GetPassword
    {
        get
        {
            string encryptedPassword = ClientItemManager.GetEncryptedClientPassword(Guid);

            if (string.IsNullOrEmpty(encryptedPassword))
            {
                return null;
            }

            // Resolves the agent state from the container on every call, so the container must be
            // set up before this getter runs.
            var secureStringPassword = RSA.Decrypt(ServiceLocation.DefaultUnityContainer.Resolve<IAgentState>().AgentCertificates.Certificate,
                encryptedPassword);
            return secureStringPassword.ToUnsecureString();
        }
    }

    public bool Valid { get; set; }

    public bool IsSupported => Exists && Valid;

    public string Username { get; } = "_privman";

    public Guid Guid { get; } = new Guid("13b284dd-9673-4f13-b4ae-f5bf428db3c3");

    public string HomeDirectory { get; } = "/var/_privman";

    public ServiceAccount(IClientItemManager clientItemManager)
    {
        ClientItemManager = clientItemManager ?? throw new ArgumentNullException("clientItemManager");
    }

    public bool AddToClientItemDatabase(string password)
    {
        string passwordDigest;

        using (var sha = SHA256.Create())
        {
            passwordDigest = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
        }

        var encryptedPassword = RSA.Encrypt(ServiceLocation.DefaultUnityContainer.Resolve<IAgentState>().AgentCertificates.Certificate,
            password.ToSecureString());

        return ClientItemManager.SetEncryptedClientPassword(Guid, passwordDigest, encryptedPassword);
    }
}
