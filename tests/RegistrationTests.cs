/*
 * Tests of agent registration, certificate handling, directory domain inventory and signed policy
 * refresh, each run inside an AgentTestHost. Registration and policy tests start the service and
 * poll the host's state and output until the server exchange has finished. The certificate and
 * domain tests set state directly and query services resolved through ServiceLocation without
 * starting the service. The last test alters a stored policy file on the server side to check that
 * a refresh rejects it and drops the item.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Elderen;
using Xunit;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Inventory;

namespace Zendedex.Agent.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// Relative path, under the server data folder, of the sample scheduled policy that the
        /// last test tampers with.
        /// </summary>
        private const string ScheduledPolicy = "policies/remove-successful-uploads-daily.xml";

        [Fact]
        public void AgentRegistersWithTheServerAndKeepsItsPlatformIdAndCertificates()
        {
            using var host = new AgentTestHost();
            host.StartService();

            var manager = ServiceLocation.Resolve<IClientItemManager>();
            // Registration is finished only when three things exist together: a platform id, a
            // recorded server certificate and an encrypted client password stored for the agent's
            // id.
            Assert.True(AgentTestHost.WaitFor(() => host.State.PlatformId != null && host.State.AgentCertificates.ServerCertificate != null
                && manager.GetEncryptedClientPassword(host.State.Id) != null), host.Output.ToString());
            Assert.True(File.Exists(Path.Combine(host.ServerData.FullName, "registrations", host.State.Id + ".xml")));
            Assert.Equal("CN=Management Server Stand-in", host.State.AgentCertificates.ServerCertificate.Subject);

            // The recorded server certificate is taken; another self-signed one with its name is not.
            var validator = ServiceLocation.Resolve<IServerCertificateValidatorFactory>().Create();
            validator.Validate(host.State.AgentCertificates.ServerCertificate);
            // The new certificate has the same subject but a different key, so the validator must
            // be matching on more than the subject name.
            Assert.ThrowsAny<Exception>(() => validator.Validate(SignatureValidationTests.NewCertificate("CN=Management Server Stand-in")));
        }

        [Fact]
        public void AnIssuedClientCertificateIsUsedAndNotListedAsAServerCertificate()
        {
            using var host = new AgentTestHost(false);
            var request = new CertificateRequest("CN=" + host.State.Id, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The key-usage extensions give the certificate the shape of a client certificate; it
            // is self-signed and valid from yesterday for three years.
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
            var issued = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(3));
            var certificates = host.State.AgentCertificates;
            certificates.Certificate = issued;

            Assert.Equal(issued.Thumbprint, certificates.Certificate.Thumbprint);
            // Setting the agent's own certificate must not also add it to the set of server
            // certificates.
            Assert.DoesNotContain(certificates.ServerCertificates, c => c.Thumbprint == issued.Thumbprint);
        }

        [Fact]
        public void TheDirectoryDomainTheMachineIsBoundToIsReported()
        {
            using var macos = new LocalSecurityTests.MacStandIns();
            using var host = new AgentTestHost(false);
            // The directory domain is read from the "ad-domain" file under the MacStandIns folder,
            // and the collector reports its text unchanged.
            File.WriteAllText(macos.Path("ad-domain"), "ad.sales");
            Assert.Equal("ad.sales", ServiceLocation.Resolve<IInventoryCollector<SystemConfig>>().Collect().DomainName);
        }

        [Fact]
        public void PolicyRefreshStoresSignedPoliciesAppliesTheMacConfigurationAndRefusesAnAlteredOne()
        {
            using var host = new AgentTestHost();
            host.StartService();
            var manager = ServiceLocation.Resolve<IClientItemManager>();

            // The registration time setting reaching 60000 is what marks the Mac configuration as
            // applied; the other checks only make sense after that.
            Assert.True(AgentTestHost.WaitFor(() => host.Settings("agentconfig").GetValue<int>("tmsRegistrationTimeMs") == 60000), host.Output.ToString());
            Assert.Equal(2, manager.ApplicablePolicies.Count);
            // The fetched policies are kept in exactly one .db file under the ClientItems
            // configuration folder.
            Assert.Single(Directory.GetFiles(Path.Combine(host.Configuration.FullName, "ClientItems"), "*.db"));
            Assert.Single(host.State.AllowedClientItemSignatureAlgorithmIds);

            var policyFile = Path.Combine(host.ServerData.FullName, ScheduledPolicy);
            var policyId = manager.ApplicablePolicies.Values.Single(p => p.Xml.Contains("RemoteScheduledClientCommandContract")).ItemId;
            var text = File.ReadAllText(policyFile);
            // The last "</" is the root element's closing tag, so the empty XML signature element
            // is added as the root's final child and the file's signature no longer checks.
            var end = text.LastIndexOf("</", StringComparison.Ordinal);
            File.WriteAllText(policyFile, text.Insert(end, "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"/>"));

            var results = manager.UpdateApplicablePolicies();
            // A refresh that fails signature validation removes the item rather than keeping the
            // older copy, so nothing is left in the current state.
            Assert.Equal(ClientItemUpdateResultType.Removed, results[policyId].ResultType);
            Assert.Contains($"Error validating the signature for item {policyId}", host.Output.ToString());
            Assert.Null(manager.GetItem(policyId, ItemUpdateMode.CurrentStateOnly));
        }
    }
}
