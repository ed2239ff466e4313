using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Elderen;
using Unity;
using Xunit;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.DirectoryServices;
using Zendedex.Agent.DirectoryServices.Automation;
using Zendedex.Agent.DirectoryServices.Importers;
using Zendedex.Data.Contracts.Agent.DirectoryServices.Constants;
using Zendedex.DirectoryServices;
using Zendedex.DirectoryServices.Clients;
using Zendedex.DirectoryServices.Converters;
using Zendedex.Logging;

namespace Zendedex.Agent.Tests
{
    public class DirectoryImportTests
    {
        /// <summary>
        /// The sample policy's id; DirectoryHost waits for it to apply, and the first test passes
        /// it to the command.
        /// </summary>
        private static readonly Guid PolicyId = new Guid("3f6c2a10-8d4e-4b7a-9e21-5c0d7b9a1e42");
        private static readonly Guid MembersAssociationId = new Guid("4d9e1a7c-3b2f-4c8d-9a6e-1f0b5c7d2e93");
        /// <summary>
        /// The namespace of the EventXml element inside each uploaded file, which UploadedEvents
        /// looks up.
        /// </summary>
        private static readonly XNamespace Agent = "http://schemas.zendedex.com/agent/2017";

        /// <summary>
        /// The agent (in this process) registered with the stand-in server that serves the sample
        /// domain-sync policy and credential; its controller stopped afterwards, as a PowerShell
        /// session runs outside it; the directory stand-in on a copy of the sample LDIF.
        /// </summary>
        private sealed class DirectoryHost : IDisposable
        {
            public DirectoryHost()
            {
                Host = new AgentTestHost();
                string sample = Path.Combine(AgentTestHost.RepositoryRoot, "stubs", "DirectoryServices", "sample");
                foreach (string file in Directory.GetFiles(Path.Combine(sample, "server-data"), "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(Host.ServerData.FullName, Path.GetRelativePath(Path.Combine(sample, "server-data"), file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target);
                }
                // The LDIF is copied into the configuration folder so tests can rewrite it without
                // touching the sample.
                Ldif = Path.Combine(Host.Configuration.FullName, "corp.example.ldif");
                File.Copy(Path.Combine(sample, "corp.example.ldif"), Ldif);
                // The variable is process-wide, so Dispose clears it to keep it from leaking into
                // later tests.
                Environment.SetEnvironmentVariable("DIRECTORY_STUB_LDIF", Ldif);

                Host.StartService();
                // Waits for registration, shown by a platform id, and for the sample policy to
                // become applicable before the controller is stopped. Commands then run with the
                // policy known but with no agent controller acting on its own.
                Assert.True(AgentTestHost.WaitFor(() => Host.State.PlatformId != null && ServiceLocation.Resolve<IClientItemManager>().ApplicablePolicies.ContainsKey(PolicyId)), Host.Output.ToString());
                ((IHostedObject)ServiceLocation.Resolve<Common.Agents.IAgentController>()).Stop();
            }

            public AgentTestHost Host { get; }

            public string Ldif { get; }

            public string Uploads => Path.Combine(Host.ServerData.FullName, "uploads");

            /// <summary>Runs the command line in hosted PowerShell after importing the directory module; its exit code and what it printed.</summary>
            public (int ExitCode, string Output) Run(string command)
            {
                // The output length before the run is noted, so only what this command logged is
                // returned, followed by what it wrote to standard error.
                int before = Host.Output.ToString().Length;
                var error = new StringWriter();
                var stderr = Console.Error;
                // Standard error is captured for the run and restored in finally, even if the
                // PowerShell host throws.
                Console.SetError(error);
                try
                {
                    // The module is the assembly that contains the import command, imported by its
                    // path in the same script line as the command.
                    string module = typeof(ImportDirectoryCommand).Assembly.Location;
                    int exitCode = Stubs.PowerShellHost.Program.Run($"Import-Module '{module}'; {command}");
                    return (exitCode, Host.Output.ToString().Substring(before) + error);
                }
                finally
                {
                    Console.SetError(stderr);
                }
            }

            /// <summary>The inventory events uploaded to the stand-in, oldest first, waiting until the last one (finalChunk) of each import is there.</summary>
            public List<XElement> WaitForImports(int imports)
            {
                List<XElement> events = null;
                // Polls until at least imports events carry finalChunk="true"; every matching
                // event is returned, not only the final ones.
                Assert.True(AgentTestHost.WaitFor(() =>
                {
                    events = UploadedEvents();
                    return events.Count(e => (string)e.Attribute("finalChunk") == "true") >= imports;
                }), Host.Output.ToString());
                return events;
            }

            /// <summary>
            /// Each upload is parsed twice: first the outer UTF-16 file, then the text of its
            /// EventXml element, which is itself an XML event. Only events with an importId are
            /// kept, ordered by file write time. The result is empty when nothing has been uploaded
            /// yet.
            /// </summary>
            public List<XElement> UploadedEvents() =>
                !Directory.Exists(Uploads) ? new List<XElement>() :
                Directory.GetFiles(Uploads, "*.evt.xml").Select(f => new FileInfo(f)).OrderBy(f => f.LastWriteTimeUtc)
                    .Select(f => XElement.Parse(XElement.Parse(File.ReadAllText(f.FullName, Encoding.Unicode)).Descendants(Agent + "EventXml").Single().Value))
                    .Where(e => e.Attribute("importId") != null)
                    .ToList();

            public void Dispose()
            {
                // The variable is cleared before the host is disposed, so the next DirectoryHost
                // starts without it.
                Environment.SetEnvironmentVariable("DIRECTORY_STUB_LDIF", null);
                Host.Dispose();
            }
        }

        /// <summary>
        /// Maps each resource name to its last occurrence across the given events, so a later
        /// chunk's copy replaces an earlier one.
        /// </summary>
        private static Dictionary<string, XElement> ResourcesByName(IEnumerable<XElement> events) =>
            events.SelectMany(e => e.Elements("resourceInventory")).GroupBy(r => (string)r.Attribute("name")).ToDictionary(g => g.Key, g => g.Last());

        /// <summary>
        /// Returns the values of a named row: from its v attribute when present, otherwise from its
        /// v child elements, which hold multi-valued rows such as member.
        /// </summary>
        private static IEnumerable<string> Row(XElement resource, string name) =>
            resource.Descendants("row").Where(r => (string)r.Attribute("n") == name).SelectMany(r => r.Attribute("v") != null ? new[] { (string)r.Attribute("v") } : r.Elements("v").Select(v => v.Value));

        /// <summary>
        /// Follows the single parent association's ref to the resource with that ref in the same
        /// event and returns that resource's name. Returns null when there is no parent
        /// association, and throws when the ref is not in the event.
        /// </summary>
        private static string ParentName(XElement resource, XElement inventoryEvent)
        {
            var parent = resource.Descendants("parentResourceAssociations").SingleOrDefault()?.Descendants("resource").SingleOrDefault();
            if (parent == null)
                return null;
            return (string)inventoryEvent.Elements("resourceInventory").Single(r => (string)r.Attribute("ref") == (string)parent.Attribute("ref")).Attribute("name");
        }

        [Fact]
        public void InvokeImportDirectoryImportsTheSampleDomainThenOnlyWhatChangedAndRefusesAnUnknownDomain()
        {
            using var directory = new DirectoryHost();

            // The host sets the policy id as the session variable InternalItemId.
            var (exitCode, output) = directory.Run($"$InternalItemId = '{PolicyId}'; Invoke-ImportDirectory corp.example");
            // The output serves as the assert message, so a failing command shows what it printed.
            Assert.True(exitCode == 0, output);
            // The whole sample domain fits in one event, which must therefore be the final chunk.
            XElement first = directory.WaitForImports(1).Single();
            Assert.Equal("true", (string)first.Attribute("finalChunk"));
            Assert.Equal("corp.example", (string)first.Attribute("domainDnsName"));
            Assert.Equal(PolicyId.ToString(), (string)first.Element("params").Attribute("policyId"));

            var resources = ResourcesByName(new[] { first });
            // The eleven names are in ordinal order, so upper-case names sort before
            // 'CN=svc-sync'; CORP is the name given to the domain resource itself.
            Assert.Equal(new[] { "CN=Alice Archer", "CN=Bob Baker", "CN=Computers", "CN=DC1", "CN=Domain Admins", "CN=Engineering", "CN=Users", "CN=svc-sync", "CORP", "OU=Domain Controllers", "OU=Staff" },
                resources.Keys.OrderBy(k => k, StringComparer.Ordinal));
            XElement domain = resources["CORP"];
            Assert.Equal("true", (string)domain.Attribute("isDomain"));
            Assert.Equal(new[] { "DC=corp,DC=example" }, Row(domain, "distinguishedName"));
            // Only the domain controller's resource is listed among the domain resource's
            // children.
            Assert.Equal(new[] { resources["CN=DC1"].Attribute("ref").Value },
                domain.Descendants("childResourceAssociations").Descendants("resource").Select(r => (string)r.Attribute("ref")));
            // Parents follow the DN: an account in OU=Staff hangs under that OU, one in CN=Users
            // under that container, and the OU under the domain.
            Assert.Equal("OU=Staff", ParentName(resources["CN=Alice Archer"], first));
            Assert.Equal("CN=Users", ParentName(resources["CN=svc-sync"], first));
            Assert.Equal("CORP", ParentName(resources["OU=Staff"], first));
            Assert.Equal(new[] { "alice@corp.example" }, Row(resources["CN=Alice Archer"], "userPrincipalName"));
            // Group membership is sent as the full DNs of the members, one value each.
            Assert.Equal(new[] { "CN=Alice Archer,OU=Staff,DC=corp,DC=example", "CN=Bob Baker,OU=Staff,DC=corp,DC=example" }, Row(resources["CN=Engineering"], "member"));
            // This run must leave a checkpoint file, which the next run reads to search only for
            // changes.
            Assert.True(File.Exists(Path.Combine(directory.Host.Configuration.FullName, "DirectoryServices", "checkpoints.xml")));

            // Bob changes (a new update sequence number): the next run sends him, with the
            // containers he needs and the domain, and nobody else.
            string ldif = File.ReadAllText(directory.Ldif);
            // The edited entry runs from its dn line to the next blank line. Its title changes and
            // its uSNChanged is raised to 5000 so that it counts as changed since the checkpoint.
            int bob = ldif.IndexOf("dn: CN=Bob Baker", StringComparison.Ordinal);
            int end = ldif.IndexOf("\n\n", bob, StringComparison.Ordinal);
            string changed = ldif.Substring(bob, end - bob).Replace("title: Technician", "title: Lead Technician");
            changed = System.Text.RegularExpressions.Regex.Replace(changed, "uSNChanged: \\d+", "uSNChanged: 5000");
            File.WriteAllText(directory.Ldif, ldif.Substring(0, bob) + changed + ldif.Substring(end));
            // The write time is set one second ahead, so the file shows a newer time than the copy
            // already imported.
            File.SetLastWriteTimeUtc(directory.Ldif, DateTime.UtcNow.AddSeconds(1));

            (exitCode, output) = directory.Run("Invoke-ImportDirectory corp.example");
            Assert.True(exitCode == 0, output);
            XElement second = directory.WaitForImports(2).Last();
            // Each run gets its own importId.
            Assert.NotEqual((string)first.Attribute("importId"), (string)second.Attribute("importId"));
            var changedResources = ResourcesByName(new[] { second });
            // The changed entry is sent with its new title, and the unchanged user and group are
            // left out.
            Assert.Equal(new[] { "Lead Technician" }, Row(changedResources["CN=Bob Baker"], "title"));
            Assert.DoesNotContain("CN=Alice Archer", changedResources.Keys);
            Assert.DoesNotContain("CN=Engineering", changedResources.Keys);
            // This log line shows the second run started from the checkpoint.
            Assert.Contains("Will attempt differential sync for \"corp.example\" from USN", directory.Host.Output.ToString());

            // The count is taken before the failing run, so any new upload from it would show up
            // in the comparison.
            int uploaded = directory.UploadedEvents().Count;
            (exitCode, output) = directory.Run("Invoke-ImportDirectory unknown.example");
            // An unknown domain makes the command end with exit code 1 and the message below.
            Assert.Equal(1, exitCode);
            Assert.Contains("Unable to find configuration for directory DNS name \"unknown.example\"", output);
            // The pause gives any event that the failed run might send time to arrive before the
            // counts are compared.
            Thread.Sleep(1000);
            Assert.Equal(uploaded, directory.UploadedEvents().Count);
        }

        [Fact]
        public void LookAheadLimitsApplyOnlyToAsynchronousLookAhead()
        {
            using var directory = new DirectoryHost();
            var importer = new RecordingImporter();
            // The recording importer replaces the real one in the process-wide container, so the
            // command's look-ahead settings can be read without running an import.
            ServiceLocation.DefaultUnityContainer.RegisterInstance<IDirectoryImporter>(importer);
            try
            {
                Assert.Equal(0, directory.Run("Invoke-ImportDirectory corp.example -UseAsyncLookAhead $true -MaxTotalLookAhead 5 -MaxRootLookAhead 5000 -MaxMemberLookAhead 100").ExitCode);
                // With async look-ahead the limits are clamped: the total of 5 rises to 12, the
                // root limit of 5000 falls to 512, and the member limit of 100 is kept.
                Assert.Equal((true, 12, 512, 100), importer.Last);
                Assert.Equal(0, directory.Run("Invoke-ImportDirectory corp.example -UseAsyncLookAhead $true -MaxTotalLookAhead 5000 -MaxRootLookAhead 1 -MaxMemberLookAhead 9000").ExitCode);
                // Clamped from the other side: the total of 5000 falls to 1024, the root limit of
                // 1 rises to 12, and the member limit of 9000 falls to 2048.
                Assert.Equal((true, 1024, 12, 2048), importer.Last);
                Assert.Equal(0, directory.Run("Invoke-ImportDirectory corp.example -UseAsyncLookAhead $false -MaxTotalLookAhead 5 -MaxRootLookAhead 5000").ExitCode);
                // Without async look-ahead the given limits pass through unchanged, and the member
                // limit, which is not given, takes 128.
                Assert.Equal((false, 5, 5000, 128), importer.Last);
                Assert.Equal(0, directory.Run("Invoke-ImportDirectory corp.example").ExitCode);
                // With no arguments at all, async look-ahead is on with limits of 192, 64 and 128.
                Assert.Equal((true, 192, 64, 128), importer.Last);
            }
            finally
            {
                // The real importer is registered again as a container-owned singleton, so later
                // tests in this process get it back.
                ServiceLocation.DefaultUnityContainer.RegisterType<IDirectoryImporter, DirectoryImporter>(new Unity.Lifetime.ContainerControlledLifetimeManager());
            }
        }

        private sealed class RecordingImporter : IDirectoryImporter
        {
            /// <summary>
            /// The settings from the most recent Import call, in the order async flag, total, root,
            /// member.
            /// </summary>
            public (bool, int, int, int) Last { get; private set; }

            public void Import(IDirectorySearcher searcher, ImporterLookAheadSettings lookAheadSettings, CancellationToken cancel, IDirectoryImportContext context)
            {
                // The settings are only recorded; nothing is searched and no event is written.
                Last = (lookAheadSettings.UseAsyncLookAhead, lookAheadSettings.MaxTotalLookAhead, lookAheadSettings.MaxRootLookAhead, lookAheadSettings.MaxMemberLookAhead);
            }
        }

        [Fact]
        public void EventsAreChunkedAtTheMaximumResourceCountAndTheLastChunkIsFinal()
        {
            var chunks = new List<XElement>();
            // Allows at most 32 resources per event. Each sent element is copied, so the list
            // keeps its own tree apart from the one the writer holds.
            using (var writer = new DirectoryImportEventWriter(new ApplicationLog(), e => chunks.Add(new XElement(e.Element)), 32))
            {
                // An empty domain id together with the DNS name that every chunk must carry.
                writer.WriteDomainId(Guid.Empty, "corp.example");
                for (int i = 0; i < 70; i++)
                {
                    writer.StartResource(Guid.NewGuid(), "entry " + i).Dispose();
                    // SendIfFull runs after each resource: 70 resources fill events at 32 and 64,
                    // and disposing the writer sends the remaining 6 as the final chunk.
                    writer.SendIfFull();
                }
            }

            Assert.Equal(new[] { 32, 32, 6 }, chunks.Select(c => c.Elements("resourceInventory").Count()));
            Assert.Equal(new[] { "0", "1", "2" }, chunks.Select(c => (string)c.Attribute("index")));
            // Only the last chunk has finalChunk; the earlier ones have no such attribute.
            Assert.Equal(new string[] { null, null, "true" }, chunks.Select(c => (string)c.Attribute("finalChunk")));
            // All three chunks share a single importId.
            Assert.Single(chunks.Select(c => (string)c.Attribute("importId")).Distinct());
            Assert.All(chunks, c => Assert.Equal("corp.example", (string)c.Attribute("domainDnsName")));

            // 31 and 102401 lie just outside the accepted maximum, and the constructor rejects
            // both.
            Assert.Throws<ArgumentException>(() => new DirectoryImportEventWriter(new ApplicationLog(), e => { }, 31));
            Assert.Throws<ArgumentException>(() => new DirectoryImportEventWriter(new ApplicationLog(), e => { }, 102401));
            int sent = 0;
            // A null maximum is accepted, and a writer that is given nothing sends nothing when
            // disposed.
            using (new DirectoryImportEventWriter(new ApplicationLog(), e => sent++, null))
            {
            }
            Assert.Equal(0, sent);
        }

        [Fact]
        public void DistinguishedNamesAreParsedAndEscaped()
        {
            // Hex escapes are read as the character (\2B is '+'), and written back escaped.
            var dn = new DistinguishedName("CN=R\\2BD,OU=Staff,DC=corp,DC=example");
            Assert.Equal(("CN", "R+D"), dn.Parts[0]);
            Assert.Equal(4, dn.Parts.Count);
            Assert.Equal("CN=R\\+D,OU=Staff,DC=corp,DC=example", dn.ToString());
            // DnsName joins the first part's value with the DC parts; DomainDnsName uses only the
            // DC parts.
            Assert.Equal("R+D.corp.example", dn.DnsName);
            Assert.Equal("corp.example", dn.DomainDnsName);
            Assert.Equal("corp.example", DistinguishedName.FromDomainDnsName("corp.example").DomainDnsName);
            Assert.Equal("DC=corp,DC=example", NameUtils.GetDistinguishedNameFromDns("corp.example"));
            // The reverse mapping keeps only the first part's value and the DC parts, dropping the
            // OU in between.
            Assert.Equal("DC1.corp.example", NameUtils.GetDnsFromDistinguishedName("CN=DC1,OU=Domain Controllers,DC=corp,DC=example"));
            // LdapText escapes the slash but leaves the commas between parts;
            // DistinguishedNameEscape escapes a comma inside a single value.
            Assert.Equal("CN=a\\/b,DC=corp", LdapText.Escape("CN=a/b,DC=corp"));
            Assert.Equal("Smith\\, John", DistinguishedNameEscape.Escape("Smith, John"));
        }

        [Fact]
        public void DistinguishedNameValuesKeepEscapedCommas()
        {
            var dn = new DistinguishedName("CN=Archer\\, Alice,OU=Staff,DC=corp,DC=example");
            // The escaped comma stays inside the value, so the DN splits into four parts, and
            // ToString writes that comma escaped again.
            Assert.Equal(new[] { ("CN", "Archer, Alice"), ("OU", "Staff"), ("DC", "corp"), ("DC", "example") }, dn.Parts);
            Assert.Equal("CN=Archer\\, Alice,OU=Staff,DC=corp,DC=example", dn.ToString());
        }

        [Fact]
        public void ConvertersReadStringsGuidsSidsAndRangedMembers()
        {
            using var directory = new DirectoryHost();
            var converters = ServiceLocation.Resolve<IDirectoryObjectPropertyConverterProvider>();
            // The factory binds with the sample's service account and domain controller name, the
            // same pair the host's policy uses.
            var factory2 = ServiceLocation.Resolve<IDirectoryEntryFactory>().CreateFactory2("corp.example", "CORP\\svc-sync", "Sync-Pa55!", "dc1.corp.example");

            using (var alice = factory2.Create("CN=Alice Archer,OU=Staff,DC=corp,DC=example"))
            {
                // TryConvert returns whether it converted and the value it produced. Both GUID
                // converters must give the entry's own Guid.
                Assert.Equal((true, "alice"), converters.GetConverter(ConverterNames.String).TryConvert("sAMAccountName", alice.Properties));
                Assert.Equal((true, (object)alice.Guid), converters.GetConverter(ConverterNames.BinaryGUID).TryConvert("objectGUID", alice.Properties));
                Assert.Equal((true, (object)alice.Guid), converters.GetConverter(ConverterNames.BinaryGUIDN).TryConvert("objectGUID", alice.Properties));
                // SecurityIdentifier is Windows-only: on Linux the SID converts to no value.
                Assert.Equal((true, (object)null), converters.GetConverter(ConverterNames.BinarySID).TryConvert("objectSid", alice.Properties));
                Assert.Null(alice.ObjectSid);
            }

            // A group of 1200 members: more than a plain read gives (1000 or more loaded values),
            // so they are read in ranges of 500.
            var members = Enumerable.Range(0, 1200).Select(i => $"CN=Member {i},OU=Staff,DC=corp,DC=example").ToList();
            // The group is appended with a new random objectGUID and one member line for each
            // member.
            File.AppendAllText(directory.Ldif, "\ndn: CN=Everyone,OU=Staff,DC=corp,DC=example\nobjectClass: top\nobjectClass: group\nobjectGUID:: " +
                Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "\n" + string.Concat(members.Select(m => "member: " + m + "\n")));
            File.SetLastWriteTimeUtc(directory.Ldif, DateTime.UtcNow.AddSeconds(1));
            using (var everyone = factory2.Create("CN=Everyone,OU=Staff,DC=corp,DC=example"))
            {
                var (converted, value) = converters.GetConverter(ConverterNames.MembersDN).TryConvert("member", everyone.Properties);
                Assert.True(converted);
                // All 1200 members come back as one list, in the order they were written.
                Assert.Equal(members, (IEnumerable<string>)value);
            }
        }

        [Fact]
        public void SearchesFilterByLdapFilterScopeAndPageAndDifferentialFromTheCheckpoint()
        {
            using var directory = new DirectoryHost();
            var searchers = ServiceLocation.Resolve<IDirectorySearcherFactory>();
            var factory2 = ServiceLocation.Resolve<IDirectoryEntryFactory>().CreateFactory2("corp.example", "CORP\\svc-sync", "Sync-Pa55!", "dc1.corp.example");
            // Takes the first RDN of each result and sorts ordinally, so result sets can be
            // compared as name arrays.
            string[] Names(IDirectorySearcher searcher) => searcher.FindAll().Select(r => r.DistinguishedName.Split(',')[0]).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            const string query = "(|(&(objectclass=user)(objectcategory=person)(!(sAMAccountType=805306370)))(objectcategory=group)(objectCategory=container)(objectCategory=organizationalUnit))";

            // Page size 128 with only distinguishedName loaded. The query's user, group, container
            // and OU terms match nine objects, and DC1 is not among them.
            using (var searcher = searchers.CreateSearcher(factory2, query, null, 128, null, new[] { "distinguishedName" }))
            {
                Assert.Equal(new[] { "CN=Alice Archer", "CN=Bob Baker", "CN=Computers", "CN=Domain Admins", "CN=Engineering", "CN=Users", "CN=svc-sync", "OU=Domain Controllers", "OU=Staff" }, Names(searcher));
                // The searcher records the directory's USN and invocation id at creation; that
                // pair forms the checkpoint used further down.
                Assert.True(searcher.UsnAtCreation > 4100);
                Assert.NotNull(searcher.InvocationIdAtCreation);
            }
            // The directory partners are found apart from the main query, and the only one is DC1.
            using (var searcher = searchers.FindDirectoryPartners(factory2))
                Assert.Equal(new[] { "CN=DC1" }, Names(searcher));
            Assert.Equal("CORP", searchers.FindNetbiosName(factory2));
            // A wildcard inside the value: a*e matches only one account name.
            using (var searcher = searchers.CreateSearcher(factory2, "(sAMAccountName=a*e)", null, 128, null, new[] { "distinguishedName" }))
                Assert.Equal(new[] { "CN=Alice Archer" }, Names(searcher));

            // From a checkpoint of the same directory partner only what changed since comes back;
            // after a restore (another invocation id) the search is full again.
            long usn;
            Guid invocationId;
            using (var searcher = searchers.CreateSearcher(factory2, query, null, 128, null, new[] { "distinguishedName" }))
                (usn, invocationId) = (searcher.UsnAtCreation.Value, searcher.InvocationIdAtCreation.Value);
            // Searching from the checkpoint with the same invocation id returns nothing, because
            // nothing has changed since.
            using (var searcher = searchers.CreateSearcher(factory2, query, null, 128, null, new[] { "distinguishedName" }, usn, invocationId))
                Assert.Empty(Names(searcher));
            // One entry's uSNChanged is set to usn + 1, just past the checkpoint, so only that
            // object comes back.
            File.WriteAllText(directory.Ldif, File.ReadAllText(directory.Ldif).Replace("title: Engineer\nuSNChanged: 4107", "title: Engineer\nuSNChanged: " + (usn + 1)));
            File.SetLastWriteTimeUtc(directory.Ldif, DateTime.UtcNow.AddSeconds(1));
            using (var searcher = searchers.CreateSearcher(factory2, query, null, 128, null, new[] { "distinguishedName" }, usn, invocationId))
                Assert.Equal(new[] { "CN=Alice Archer" }, Names(searcher));
            // A different invocation id makes the checkpoint unusable, and all nine objects are
            // returned again.
            using (var searcher = searchers.CreateSearcher(factory2, query, null, 128, null, new[] { "distinguishedName" }, usn, Guid.NewGuid()))
                Assert.Equal(9, Names(searcher).Length);

            // 013 pages through more objects than the directory answers at once.
            File.AppendAllText(directory.Ldif, string.Concat(Enumerable.Range(0, 1100).Select(i =>
                $"\ndn: CN=User {i},OU=Staff,DC=corp,DC=example\nobjectClass: user\nobjectCategory: CN=Person,CN=Schema,CN=Configuration,DC=corp,DC=example\nuSNChanged: 4105\n")));
            File.SetLastWriteTimeUtc(directory.Ldif, DateTime.UtcNow.AddSeconds(2));
            // The 1100 appended persons plus the sample's three give 1103, far more than one page
            // of 128.
            using (var searcher = searchers.CreateSearcher(factory2, "(objectCategory=person)", null, 128, null, new[] { "distinguishedName" }))
                Assert.Equal(1103, searcher.FindAll().Count());

            // Wrong credentials and a missing object fail as binds do.
            var wrong = ServiceLocation.Resolve<IDirectoryEntryFactory>().CreateFactory2("corp.example", "CORP\\svc-sync", "wrong", "dc1.corp.example");
            // CreateDomain binds with the wrong password and must fail. Creating an entry for a DN
            // that is not in the LDIF fails as not found.
            Assert.Throws<DirectoryEntryBindException>(() => wrong.CreateDomain());
            Assert.Throws<DirectoryEntryNotFoundException>(() => factory2.Create("CN=Nobody,DC=corp,DC=example"));
        }
    }
}
