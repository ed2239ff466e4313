/*
 * Keeps the agent's client-authentication certificate and the server certificates it has accepted
 * in the personal (My) X.509 store. Reading Certificate searches the store for a valid client-auth
 * certificate named after the agent id or host name. If none is found, it runs a shell script to
 * produce a self-signed PKCS#12 file, loads that file through BouncyCastle and adds the result to
 * the store. RecordServerCertificate writes server certificates and saves the thumbprint in
 * AgentState, which ServerCertificates and ServerCertificate then read to rank or pick the current
 * one. Certificate lookup and self-signed creation share one static lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Elderen.Diagnostics;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Mac.Configuration;

[Export(typeof(IAgentCertificateStore))]
public sealed class X509AgentCertificateStore : IAgentCertificateStore
{
    private static readonly Oid X509TemplateOid = new Oid("1.3.6.1.4.1.311.20.2");
    /// <summary>
    /// Extended key usage values are compared by string in IsAuthCertificate: server authentication
    /// for ServerCertificates, client authentication for the agent's own certificate.
    /// </summary>
    private static readonly Oid X509ServerAuthenticationUsageOid = new Oid("1.3.6.1.5.5.7.3.1");
    private static readonly Oid X509ClientAuthenticationUsageOid = new Oid("1.3.6.1.5.5.7.3.2");

    /// <summary>
    /// Serializes lookup and creation of the client certificate; FindAgentCertificate calls
    /// CreateSelfSignedMachineCertificate while holding it, and C# lock is re-entrant on the same
    /// thread, so that nested acquire does not block.
    /// </summary>
    private static object ClientCertLock = new object();
    // The machine store is the System keychain on macOS; elsewhere only the user's store can be written.
    private static readonly StoreLocation AgentStoreLocation = OperatingSystem.IsMacOS() ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;

    public X509Certificate2 Certificate
    {
        // Each read goes to the store and may run the certificate script; nothing is cached.
        get => FindAgentCertificate();
        set
        {
            if (value == null)
                throw new ArgumentNullException("value");
            // Rejects certificates outside their validity dates or lacking the
            // client-authentication EKU before the store is opened.
            if (!IsAuthCertificate(value, X509ClientAuthenticationUsageOid))
                throw new InvalidOperationException("Cannot set machine cert because certificate provided does not support client authentication and/or signing, or it has expired.");
            try
            {
                using (var store = new X509Store(StoreName.My, AgentStoreLocation))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(value);
                    Logger.Info("Stored supplied certificate.");
                }
            }
            catch (Exception ex)
            {
                // Store failures are logged and swallowed, so the setter returns normally even
                // when nothing was stored.
                Logger.Exception(ex, "Error adding certificate to store.");
            }
        }
    }

    public X509Certificate2 ServerCertificate
    {
        get
        {
            X509Certificate2 foundCert = null;
            // Thumbprint saved by RecordServerCertificate; when none is recorded the property
            // returns null without reading the store.
            var currentCertThumbprint = AgentState.Current.CurrentServerCertificateThumbprint;
            if (!string.IsNullOrEmpty(currentCertThumbprint))
            {
                // The ordinal comparison is case-sensitive, which matches here because
                // RecordServerCertificate saves the same Thumbprint property being compared.
                foundCert = ServerCertificates.FirstOrDefault(nc => string.Compare(currentCertThumbprint, nc.Thumbprint, StringComparison.Ordinal) == 0);
            }

            return foundCert;
        }
    }

    public IReadOnlyCollection<X509Certificate2> ServerCertificates
    {
        get
        {
            try
            {
                List<X509Certificate2> serverCertificates;
                using (var store = new X509Store(StoreName.My, AgentStoreLocation))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Keeps only currently valid certificates carrying the DigitalSignature key
                    // usage and the server-authentication EKU.
                    serverCertificates = GetAuthCertificates(store.Certificates, X509ServerAuthenticationUsageOid).ToList();
                }

                var currentCertThumbprint = AgentState.Current.CurrentServerCertificateThumbprint;
                if (!string.IsNullOrEmpty(currentCertThumbprint))
                {
                    // Moves the recorded current certificate to index 0 so callers trying them in
                    // order start with it; with stored [A, B, C] and C recorded, the result is [C,
                    // A, B], the rest keeping store order.
                    var foundCert = serverCertificates.FirstOrDefault(nc => string.Compare(currentCertThumbprint, nc.Thumbprint, StringComparison.Ordinal) == 0);
                    if (foundCert != null)
                    {
                        serverCertificates.Remove(foundCert);
                        serverCertificates.Insert(0, foundCert);
                    }
                }

                return serverCertificates;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error reading server certificates from store.");
                // Callers get null, not an empty list, when the store cannot be read.
                return null;
            }
        }
    }

    private string CertificateFolderPath => Path.Combine(AgentEnvironment.ConfigurationPath.FullName, "Certificates");
    /// <summary>
    /// Where the script is expected to leave its output; FindAgentCertificate also loads this file
    /// directly as a last resort.
    /// </summary>
    private string SelfSignedCertificatePath => Path.Combine(CertificateFolderPath, "SelfSigned.p12");

    public X509Certificate2 CreateSelfSignedMachineCertificate()
    {
        lock (ClientCertLock)
        {
            Logger.Info("Creating self-signed certificate: {0}", SelfSignedCertificatePath);
            var sbOutput = new StringBuilder();
            var sbErrors = new StringBuilder();
            // The script gets the agent id as its argument; the two callbacks gather its output
            // and error text only for the failure log below.
            Script.Run("./createClientCert.sh " + AgentState.Id, 10000, CancellationToken.None,
                o => sbOutput.Append(o),
                e => sbErrors.Append(e));

            // Success is judged only by the .p12 file existing, not by any value Script.Run
            // returns.
            if (!File.Exists(SelfSignedCertificatePath))
            {
                Logger.Error("Error generating self-signed certificate for client authentication and signing.  Output: {0}; Error: {1}", sbOutput.ToString(), sbErrors.ToString());
                return null;
            }

            try
            {
                using (var store = new X509Store(StoreName.My, AgentStoreLocation))
                {
                    store.Open(OpenFlags.ReadWrite);
                    var certificate = GetX509Certificate2ViaBouncyCastle(SelfSignedCertificatePath);
                    // The Contains check keeps repeated calls from adding the same certificate
                    // twice.
                    if (!store.Certificates.Contains(certificate))
                    {
                        store.Add(certificate);
                        Logger.Info("Added self-signed certificate to store.");

                        // Re-checks after Add; a failed add is only logged and the loaded
                        // certificate is still returned.
                        if (!store.Certificates.Contains(certificate))
                        {
                            Logger.Error("Unable to add self-signed certificate to store.");
                        }
                    }

                    return certificate;
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error adding self-signed certificate to store.");
                return null;
            }
        }
    }

    public void RecordServerCertificate(X509Certificate2 certificate)
    {
        if (certificate == null)
            throw new ArgumentNullException(nameof(certificate));

        using (var store = new X509Store(StoreName.My, AgentStoreLocation))
        {
            // MaxAllowed opens with the highest access the store grants rather than demanding
            // read-write.
            store.Open(OpenFlags.MaxAllowed);
            if (!store.Certificates.Contains(certificate))
            {
                store.Add(certificate);
                Logger.Info("Added server certificate to store: {0}.", GetCertificateName(certificate));
            }
        }

        // Recorded even when the certificate was already present, making it the one
        // ServerCertificate returns and ServerCertificates lists first.
        AgentState.Current.CurrentServerCertificateThumbprint = certificate.Thumbprint;
    }

    private X509Certificate2 FindAgentCertificate()
    {
        lock (ClientCertLock)
        {
            X509Certificate2 clientCert = null;

            try
            {
                using (var store = new X509Store(StoreName.My, AgentStoreLocation))
                {
                    store.Open(OpenFlags.ReadOnly);
                    // Beyond the IsAuthCertificate checks, a certificate must stay valid more than
                    // two years from now; one expiring in 18 months is skipped, which sends the
                    // method on to create a self-signed certificate.
                    var clientCerts =
                        store.Certificates.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false).OfType<X509Certificate2>()
                            .Where(c => IsAuthCertificate(c, X509ClientAuthenticationUsageOid))
                            .Where(c => c.NotAfter > DateTime.Now.AddYears(2));

                    // Subjects are tried in order: CN=<agent id>, then CN=<host name>, then the
                    // host name with a trailing dot; host mac01 gives CN=mac01, then CN=mac01. as
                    // the last try.
                    var subject = "CN=" + AgentState.Id;
                    Logger.Verbose("Getting certificate \"" + subject + "\" from store.");
                    clientCert = GetCertificate(clientCerts, subject);

                    if (clientCert == null)
                    {
                        subject = "CN=" + Dns.GetHostName();
                        Logger.Verbose("Falling back to legacy hostname based certificate. Getting certificate \"" + subject + "\" from store.");
                        clientCert = GetCertificate(clientCerts, subject);
                        if (clientCert == null)
                        {
                            subject = subject + ".";
                            clientCert = GetCertificate(clientCerts, subject);
                        }
                    }

                    if (clientCert != null)
                    {
                        Logger.Verbose("Using certificate from store with name '" + GetCertificateName(clientCert) + "', Private Key = " + clientCert.PrivateKey.ToString() + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any store error is logged and the method goes on to the self-signed fallbacks.
                Logger.Exception(ex, "Error finding certificate from certificate store.");
            }

            if (clientCert == null)
            {
                // Reached when no stored certificate matched or the store could not be read.
                clientCert = CreateSelfSignedMachineCertificate();
            }

            if (clientCert == null)
            {
                Logger.Verbose("Using self-signed certificate file.");
                // Last resort when creation or the store add failed: loads whatever file is at
                // SelfSignedCertificatePath without adding it to the store.
                clientCert = GetX509Certificate2ViaBouncyCastle(SelfSignedCertificatePath);
            }

            return clientCert;
        }
    }

    private IEnumerable<X509Certificate2> GetAuthCertificates(X509Certificate2Collection certificates, Oid authOid)
    {
        // validOnly is false, so Find does not check chain trust; validity dates and EKU are left
        // to IsAuthCertificate.
        return certificates.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false).OfType<X509Certificate2>().Where(c => IsAuthCertificate(c, authOid));
    }

    private bool IsAuthCertificate(X509Certificate2 cert, Oid authOid)
    {
        // NotBefore and NotAfter are reported in local time, so comparing with DateTime.Now keeps
        // the window consistent.
        if (cert.NotBefore > DateTime.Now || DateTime.Now > cert.NotAfter)
            return false;

        // A certificate with no EKU extension falls through to false and never counts as an
        // authentication certificate here.
        foreach (X509EnhancedKeyUsageExtension ext in cert.Extensions.OfType<X509EnhancedKeyUsageExtension>())
        {
            if (ext.EnhancedKeyUsages.OfType<Oid>().Any(oid => oid.Value == authOid.Value))
                return true;
        }

        return false;
    }

    public static string GetCertificateName(X509Certificate2 certificate)
    {
        // Used in log messages; falls back to Subject when no friendly name is set.
        if (string.IsNullOrWhiteSpace(certificate.FriendlyName))
        {
            return certificate.Subject;
        }

        return certificate.FriendlyName;
    }

    private X509Certificate2 GetCertificate(IEnumerable<X509Certificate2> clientCerts, string subjectName)
    {
        // Exact, case-insensitive match on the whole subject string, so a subject with more
        // components such as CN=x, O=y does not match CN=x.
        return clientCerts.OfType<X509Certificate2>().FirstOrDefault(c => c.Subject.Equals(subjectName, StringComparison.OrdinalIgnoreCase));
    }


    public static X509Certificate2 GetX509Certificate2ViaBouncyCastle(string file)
    {
        var store = new Pkcs12Store();
        using (Stream inStr = File.OpenRead(file))
        {
            // The PKCS#12 file is opened with an empty password.
            store.Load(inStr, new char[0]);
        }

        // Picks the alias that holds a private key; SingleOrDefault throws if the file has more
        // than one key entry.
        var alias = store.Aliases.Cast<string>().SingleOrDefault(a => store.IsKeyEntry(a));
        // The cast assumes an RSA key in CRT form; any other key type throws InvalidCastException.
        var privateKey = (RsaPrivateCrtKeyParameters)store.GetKey(alias).Key;

        // convert to DotNet
        X509Certificate2 netCert = new X509Certificate2(DotNetUtilities.ToX509Certificate(store.GetCertificate(alias).Certificate));
        // BouncyCastle key parameters are converted to RSAParameters so a .NET RSA provider can
        // hold them.
        RSAParameters privParams = DotNetUtilities.ToRSAParameters(privateKey);

        RSACryptoServiceProvider privRSA = new RSACryptoServiceProvider();
        privRSA.ImportParameters(privParams);

        // CopyWithPrivateKey returns a new certificate carrying the key; the one built above had
        // only the public part.
        netCert = RSACertificateExtensions.CopyWithPrivateKey(netCert, privRSA);
        return netCert;

    }
}
