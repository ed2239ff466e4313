/*
 * Runs xUnit checks of the agent's local security commands against macOS directory tools that are
 * replaced by scripts in stubs/macos/bin, which keep users, groups, passwords and launchd jobs as
 * files in a temporary folder. Each test first creates a MacStandIns, which puts the script folder
 * at the front of PATH and points MACOS_STUB_STORE at a fresh folder, and then an AgentTestHost.
 * Job tests write policies, credentials and pending tasks into the host's server data folder,
 * start the service and wait for an event file under uploads. Rule tests build commands directly
 * over Fake dependencies and capture the event XML those commands send. PATH and MACOS_STUB_STORE
 * are process-wide, so every test disposes its MacStandIns through using to restore them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Elderen;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.LocalSecurity;
using Elderen.Data.Contracts.Agent.Principals;
using Elderen.Parameters;
using Microsoft.Data.Sqlite;
using Xunit;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Inventory;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Agent.LocalSecurity;
using Zendedex.Agent.LocalSecurity.Accounts;
using Zendedex.Agent.LocalSecurity.Commands;
using Zendedex.Agent.LocalSecurity.Events;
using Zendedex.Agent.LocalSecurity.Security;
using Zendedex.Agent.LocalSecurity.ServiceModel;
using Zendedex.Agent.LocalSecurity.Services;
using Zendedex.Data.Contracts.Agent.Configuration.Mac;
using Zendedex.Data.Contracts.Agent.Security;
using Zendedex.Stubs.ManagementServer;
using RSA = Elderen.Security.Cryptography.RSA;

namespace Zendedex.Agent.Tests
{
    /// <summary>
    /// Local security (003): the _privman service account and the four commands, with the macOS
    /// command stand-ins over a temporary store.
    /// </summary>
    public class LocalSecurityTests
    {
        /// <summary>
        /// Client item id under which the client item manager keeps the service account's encrypted
        /// password and its hash; the first test polls this id until a password appears.
        /// </summary>
        private static readonly Guid ServiceAccountItemId = new Guid("13b284dd-9673-4f13-b4ae-f5bf428db3c3");
        /// <summary>
        /// Expected in column c3 of a password-change row, next to the web-encrypted password in
        /// c2.
        /// </summary>
        private static readonly Guid WebEncryptionProviderId = new Guid("6ce8cbd2-5f35-4f52-9b3f-cb5f1121fd0c");
        /// <summary>
        /// Namespace of the EventXml element in each uploaded event file; WaitForUpload reads that
        /// element's text.
        /// </summary>
        private static readonly XNamespace Agent = DataContractNamespaces.Agent;
        /// <summary>
        /// Guid of the parentResourceAssociations element that lists a group's members; each member
        /// is a resource element whose ref attribute points at a resourceInventory entry.
        /// </summary>
        private const string GroupMembershipId = "{47bd9cd5-f749-4906-919b-cc19619d3630}";
        /// <summary>
        /// Guid of the dataClass whose rows report a changed password; its row carries the
        /// web-encrypted password in c2.
        /// </summary>
        private const string PasswordChangeDataClass = "{50bf647e-5eee-4cad-b927-c62cf32f3107}";

        // ---- jobs ----

        [Fact]
        public void LssServiceAccountIsMadeHiddenAndAdminWithItsPasswordKeptEncrypted()
        {
            // MacStandIns comes before the host, so PATH already leads to the stub tools when the
            // agent starts.
            using var macos = new MacStandIns();
            // An admin account whose credential NameCredential places in the Mac configuration
            // policy.
            macos.AddUser("ladmin", "Adm1n pass!", admin: true);
            using var host = new AgentTestHost();
            // Writes the credential before StartService, so the policy files are in place when the
            // agent starts.
            NameCredential(host, "ladmin", "Adm1n pass!");
            host.StartService();

            var manager = ServiceLocation.Resolve<IClientItemManager>();
            // Waits, with a limit of 40, until the service account's encrypted password is stored;
            // on a timeout the agent's output becomes the failure message.
            Assert.True(AgentTestHost.WaitFor(() => manager.GetEncryptedClientPassword(ServiceAccountItemId) != null, 40), host.Output.ToString());
            // Record returns the text of the store's users/_privman file, which holds the
            // dscl-style attribute lines checked below.
            var record = macos.Record("users", "_privman");
            Assert.Contains("IsHidden: 1", record);
            Assert.Contains("NFSHomeDirectory: /var/_privman", record);
            Assert.Contains("_privman", macos.Members("admin"));
            var password = macos.Password("_privman");
            // The generated service account password has exactly 14 characters.
            Assert.Equal(14, password.Length);
            // Decrypts the stored value with the agent's own certificate; NetworkCredential turns
            // the decrypted value back into a plain string for comparison.
            var stored = RSA.Decrypt(host.State.AgentCertificates.Certificate, manager.GetEncryptedClientPassword(ServiceAccountItemId));
            Assert.Equal(password, new NetworkCredential(string.Empty, stored).Password);
            // The stored hash is Base64 of SHA-256 over the password's UTF-8 bytes, so it can be
            // checked without decrypting anything.
            Assert.Equal(Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password))), manager.GetClientPasswordHash(ServiceAccountItemId));
            Assert.Contains("Local Security Agent is configured for Secure Token support.", host.Output.ToString());
        }

        /// <summary>
        /// The user and group inventory task runs on the service, and its uploaded event lists
        /// accounts, group memberships and the password policy.
        /// </summary>
        [Fact]
        public void LssUserAndGroupInventoryTaskUploadsTheStoreUsersGroupsAndMemberships()
        {
            using var macos = new MacStandIns();
            macos.AddUser("alice", "pw", admin: true);
            using var host = new AgentTestHost();
            // Writes a client command named Invoke-LocalUserGroupInventory and a pending task that
            // runs it.
            AddTask(host, "Invoke", "LocalUserGroupInventory");
            host.StartService();

            var inventory = WaitForUpload(host);
            var names = inventory.Elements("resourceInventory").Select(r => ((string)r.Attribute("name")).Split('\\')[1]).ToList();
            // Subset, because the store may hold accounts besides these defaults and the added
            // user.
            Assert.Subset(new HashSet<string>(names), new HashSet<string> { "root", "daemon", "alice", "admin", "staff", "wheel" });
            // Finds the admin group's entry, takes its membership association and maps each
            // member's 1-based ref back to a name.
            var members = inventory.Elements("resourceInventory").Single(r => ((string)r.Attribute("name")).EndsWith("\\admin"))
                .Descendants("parentResourceAssociations").Single(a => (string)a.Attribute("guid") == GroupMembershipId)
                .Elements("resource").Select(r => names[(int)r.Attribute("ref") - 1]);
            Assert.Equal(new[] { "alice", "root" }, members.OrderBy(n => n));
            // The machine's password policy from pwpolicy: minChars 8, 10 attempts, 15 minutes.
            Assert.Contains(inventory.Element("thisResource").Descendants("row"),
                row => (string)row.Attribute("c1") == "8" && (string)row.Attribute("c6") == "10" && (string)row.Attribute("c7") == "900");
        }

        /// <summary>
        /// The service inventory task reports each launchd job together with its program file and,
        /// for a running job, the user it runs as.
        /// </summary>
        [Fact]
        public void LssServiceInventoryTaskUploadsTheLaunchdJobsWithTheirProgramFiles()
        {
            using var macos = new MacStandIns();
            // The backup job runs as this test process, whose user (root) is a user of the store.
            macos.AddDaemon("com.example.backup", "/bin/sh", pid: Environment.ProcessId);
            // No pid file for this job, and an Interactive ProcessType; its row reports the spawn
            // type "interactive".
            macos.AddDaemon("com.example.helper", "/bin/sh", pid: null, processType: "Interactive");
            using var host = new AgentTestHost();
            // Only this task is queued, so the single upload holds the service inventory.
            AddTask(host, "Invoke", "ServiceInventory");
            host.StartService();

            // WaitForUpload needs exactly one event file and returns the inventory XML parsed from
            // it.
            var inventory = WaitForUpload(host);
            var daemon = inventory.Elements("resourceInventory").Single(r => (string)r.Attribute("key") == "com.example.backup");
            // Jobs carry a fixed resource type guid in their resource element.
            Assert.Equal("{f1eec33e-f90c-44da-941a-c739dce54930}", (string)daemon.Element("resource").Attribute("resourceTypeGuid"));
            var file = inventory.Elements("resourceInventory").Single(r => (string)r.Attribute("key") == "/bin/sh");
            // The program file gets at least one resourceTypeKey carrying a Hash attribute.
            Assert.NotEmpty(file.Descendants("resourceTypeKey").Where(k => k.Attribute("Hash") != null));
            // root shows up because the backup job's pid file holds this test process's id, and
            // this process runs as root.
            var root = inventory.Elements("resourceInventory").Single(r => ((string)r.Attribute("name")).EndsWith("\\root"));
            var helper = inventory.Elements("resourceInventory").Single(r => (string)r.Attribute("key") == "com.example.helper");
            // Keys each settings row by the ref of its first resourceRef, which is the job the row
            // describes; ToDictionary throws if two rows describe one job.
            var settings = inventory.Element("thisResource").Descendants("row").ToDictionary(r => (string)r.Element("resourceRef").Attribute("ref"));
            // Column c4 holds the spawn type: "daemon" for the plain job and "interactive" for the
            // one with ProcessType Interactive.
            Assert.Equal(("daemon", "interactive"), ((string)settings[(string)daemon.Attribute("ref")].Attribute("c4"), (string)settings[(string)helper.Attribute("ref")].Attribute("c4")));
            // The backup job's row lists its references in a fixed order: the job itself, its
            // program file, then the user it runs as.
            Assert.Equal(new[] { daemon, file, root }.Select(r => (string)r.Attribute("ref")), settings[(string)daemon.Attribute("ref")].Elements("resourceRef").Select(r => (string)r.Attribute("ref")));
        }

        /// <summary>
        /// Provisioning over the service creates users from policy items, sets a served password,
        /// disables a user and enforces exact membership, while a JIT-managed member stays in the
        /// group.
        /// </summary>
        [Fact]
        public void LssProvisioningTaskMakesUsersAndGroupsAndLeavesJitMembersInPlace()
        {
            using var macos = new MacStandIns();
            macos.AddUser("carol", "pw", admin: false);
            macos.AddUser("dave", "pw", admin: false);
            // carol and dave start in team. team has ExactMembership and includes only alice, so
            // dave must go, while carol stays because the JIT database lists her.
            macos.Run("dseditgroup -o create team && dseditgroup -o edit -a carol -t user team && dseditgroup -o edit -a dave -t user team");
            using var host = new AgentTestHost();
            // alice has a full name and a password hash; the hash is later expected in the client
            // item manager unchanged.
            var alice = new ProvisionedUserResourceContract { ItemId = Guid.NewGuid(), Name = "alice", AccountName = "alice", AccountFullName = "Alice Example", PasswordHash = "hash-1", AccountFlags = 512 };
            var bob = new ProvisionedUserResourceContract { ItemId = Guid.NewGuid(), Name = "bob", AccountName = "bob", AccountFlags = 512 | 2 };
            var team = new ProvisionedUserGroupResourceContract { ItemId = Guid.NewGuid(), Name = "team", AccountName = "team", ExactMembership = true };
            team.IncludeProvisionedUsers.Add(new PrincipalContract { AccountName = "alice" });
            // Writes each item as policies/<Name>.xml in the server data, where the agent picks it
            // up as policy.
            void AddPolicy<T>(T item) where T : BaseClientItemContract =>
                ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "policies", item.Name + ".xml"), item);
            AddPolicy(alice);
            AddPolicy(bob);
            AddPolicy(team);
            WriteFile(host.ServerData, "user-passwords/" + alice.ItemId + ".password", "Al1ce pw!");
            // The JIT database sits in the agent configuration's JIT folder and marks carol as a
            // managed member of team.
            CreateJitDatabase(Path.Combine(host.Configuration.FullName, "JIT", "jit.db"), "team", "carol");
            // The task is added once the items are in the agent's store (tasks read them from there only).
            host.Settings("agentconfig").SetValue("tmsImmediateTaskExecutionPollingIntervalMs", 30000);
            host.StartService();
            var manager = ServiceLocation.Resolve<IClientItemManager>();
            // Waits until the agent has a platform id and the team item is in its store, so the
            // task can find all items it names.
            Assert.True(AgentTestHost.WaitFor(() => host.State.PlatformId != null && manager.GetItem(team.ItemId, ItemUpdateMode.CurrentStateOnly) != null), host.Output.ToString());
            // The task names the provisioned items only by their item ids.
            AddTask(host, "Invoke", "LssProvisioning",
                new ParameterValue("ProvisionedUserIds", new[] { alice.ItemId, bob.ItemId }),
                new ParameterValue("ProvisionedUserGroupIds", new[] { team.ItemId }));

            // Provisioning uploads one event, and that event also carries the password-change row.
            var inventory = WaitForUpload(host);
            Assert.Equal("Al1ce pw!", macos.Password("alice"));
            Assert.Contains("RealName: Alice Example", macos.Record("users", "alice"));
            Assert.True(macos.Exists("disabled", "bob"));
            Assert.Equal(new[] { "alice", "carol" }, macos.Members("team").OrderBy(n => n));
            // The agent logs that carol was left in team because of JIT membership.
            Assert.Contains("JIT group membership for group 'team'", host.Output.ToString());
            // The policy's PasswordHash is stored as given, not recomputed from the password.
            Assert.Equal("hash-1", manager.GetClientPasswordHash(alice.ItemId));
            // The password-change row reports alice's new password web-encrypted in c2.
            var change = inventory.Descendants("dataClass").Single(d => (string)d.Attribute("guid") == PasswordChangeDataClass).Element("row");
            Assert.Equal("Al1ce pw!", WebDecrypt(host, (string)change.Attribute("c2")));
            // Requests reads what the server recorded for this agent in local-security/<agent
            // id>.xml.
            Assert.Contains(Requests(host), r => r.Operation == "RequestPassword" && r.UserId == alice.ItemId);
        }

        /// <summary>
        /// Randomizing sets a new password, reports it web-encrypted in one event, requests change
        /// authority from the server, and logs an unknown account without an event.
        /// </summary>
        [Fact]
        public void LssRandomizeTaskChangesThePasswordReportsItWebEncryptedAndRefusesUnknownAccounts()
        {
            using var macos = new MacStandIns();
            macos.AddUser("alice", "old", admin: false);
            // id -P prints a passwd-style line; its third colon-separated field is the user id,
            // used here as the relative id.
            var rid = int.Parse(macos.Run("id -P alice | cut -d: -f3"));
            using var host = new AgentTestHost();
            var unknown = AddTask(host, "Set", "RandomizedPassword", new ParameterValue("AccountName", "nobodyhere"), new ParameterValue("PasswordLength", 12), new ParameterValue("UseLowerCase", true));
            AddTask(host, "Set", "RandomizedPassword", new ParameterValue("RelativeId", rid), new ParameterValue("PasswordLength", 16L),
                new ParameterValue("RequireChangeAuthorization", true), new ParameterValue("UseLowerCase", true), new ParameterValue("UseUpperCase", true),
                new ParameterValue("UseNumbers", true), new ParameterValue("UseSymbols", true));
            host.StartService();

            var inventory = WaitForUpload(host);
            var password = macos.Password("alice");
            // The new password has the requested 16 characters.
            Assert.Equal(16, password.Length);
            var change = inventory.Descendants("dataClass").Single(d => (string)d.Attribute("guid") == PasswordChangeDataClass).Element("row");
            Assert.Equal(password, WebDecrypt(host, (string)change.Attribute("c2")));
            Assert.Equal(WebEncryptionProviderId, (Guid)change.Attribute("c3"));
            Assert.Equal("0", (string)change.Attribute("c4"));
            var request = Requests(host).Single(r => r.Operation == "RequestPasswordChangeAuthority2");
            // The row's c5 and the authority request share one change id, which ties the report to
            // the request.
            Assert.Equal((Guid)change.Attribute("c5"), request.ChangeId);
            Assert.Equal(rid, request.UserRid);
            // The authority request carries the same password, also web-encrypted for the server's
            // certificate.
            Assert.Equal(password, WebDecrypt(host, request.UserPassword));
            // The unknown-account task may finish after the upload, so its log line is awaited
            // separately.
            Assert.True(AgentTestHost.WaitFor(() => host.Output.ToString().Contains("Specified user 'nobodyhere' (0) isn't a valid local user account.")), host.Output.ToString());
            // Exactly one event file: the unknown account produced no upload.
            Assert.Single(Directory.GetFiles(Path.Combine(host.ServerData.FullName, "uploads")));
        }

        // ---- rules ----

        [Fact]
        public void LssAccountManagerReadsTheDirectoryToolsOutput()
        {
            // The account manager parses dscl and pwpolicy output into accounts, groups, a
            // password policy and services.
            using var macos = new MacStandIns();
            macos.AddUser("alice", "pw", admin: true);
            macos.Run("pwpolicy -u alice -disableuser");
            // Values on lines of their own, as dscl prints multi-word and multi-valued attributes.
            macos.Edit("users", "alice", "RealName: alice\n", "RealName:\n Alice Q Example\n");
            macos.Edit("users", "daemon", "RecordName: daemon\n", "RecordName:\n daemon\n BUILTIN\\Services\n");
            // Minutes in the policy file come back as seconds: 5 gives a LockoutDuration of 300,
            // and 60 gives a MaxPasswordAge of 3600.
            File.WriteAllText(macos.Path("globalpolicy"), "minChars=12 maxFailedLoginAttempts=3 minutesUntilFailedLoginReset=5 maxMinutesUntilChangePassword=60 usingHistory=4");
            // The only launchd job in the store, with this process's id in its pid file.
            macos.AddDaemon("com.example.running", "/bin/sh", pid: Environment.ProcessId);
            // withServer false: no management server. The services below come straight from
            // ServiceLocation.
            using var host = new AgentTestHost(withServer: false);
            var accounts = ServiceLocation.Resolve<ILocalAccountManager>();
            var token = CancellationToken.None;

            // Keys users by account name; a duplicate name from the parser would make ToDictionary
            // throw.
            var users = accounts.GetUserAccounts(token).ToDictionary(u => u.AccountName);
            Assert.Equal(new[] { "alice", "daemon", "root" }, users.Keys.OrderBy(n => n));
            var alice = users["alice"];
            Assert.Equal("Alice Q Example", alice.RealName);
            Assert.Equal(int.Parse(macos.Run("id -P alice | cut -d: -f3")), alice.RelativeId);
            Assert.StartsWith("S-1-5-21-", alice.Sid);
            // The password was set by AddUser moments ago, so the last change must fall within the
            // past five minutes.
            Assert.True(alice.LastPasswordChange > DateTime.Now.AddMinutes(-5));
            Assert.Equal(AccountFlags.Script | AccountFlags.NormalAccount | AccountFlags.AccountDisabled, alice.Flags);
            Assert.True(users["daemon"].IsBuiltIn);
            Assert.False(alice.IsBuiltIn);
            // By relative id: the machine SID, dsmemberutil getid and id -P (whose output ends in a newline).
            Assert.Equal("alice", accounts.GetLocalUserAccountByRid(token, alice.RelativeId.Value).AccountName);
            // An unknown account name returns null rather than throwing.
            Assert.Null(accounts.GetLocalUserAccount(token, "nobodyhere"));

            var admin = accounts.GetGroupAccounts(token).Single(g => g.AccountName == "admin");
            // Members is a single space-separated string of account names.
            Assert.Equal(new[] { "alice", "root" }, admin.Members.Split(' ').OrderBy(n => n));
            Assert.Equal(80, admin.RelativeId);

            var policy = accounts.GetGlobalPasswordPolicy(token);
            // Tuple order: minimum length, lockout threshold, lockout duration, maximum age,
            // history count, matching minChars, maxFailedLoginAttempts,
            // minutesUntilFailedLoginReset, maxMinutesUntilChangePassword and usingHistory.
            Assert.Equal((12, 3, 300, 3600, 4), (policy.MinPasswordLength, policy.LockoutThreshold, policy.LockoutDuration, policy.MaxPasswordAge, policy.PasswordHistory));

            var service = ServiceLocation.Resolve<IServiceDetailProvider>().GetServices(token).Single();
            // The pid is read from the job's pid file as a uint. The service user is root because
            // that pid belongs to this test process.
            Assert.Equal(("com.example.running", (uint)Environment.ProcessId, "/bin/sh", "daemon", "root"), (service.Name, service.Pid, service.Program, service.SpawnType, service.ServiceUser?.AccountName));
        }

        [Fact]
        public void LssPasswordGeneratorKeepsItsRules()
        {
            // Looks up the generator by type name in the agent assembly and calls it through
            // reflection, so any exception it throws arrives wrapped in TargetInvocationException;
            // Refusal unwraps it.
            var generate = typeof(LocalSecurityAgent).Assembly.GetType("Zendedex.Agent.LocalSecurity.Security.PasswordGenerator")
                .GetMethod("GenerateRandomPassword", BindingFlags.Public | BindingFlags.Static);
            string Generate(uint length, bool upper, bool lower, bool numbers, bool symbols) =>
                (string)generate.Invoke(null, new object[] { length, upper, lower, numbers, symbols });
            Exception Refusal(uint length, bool upper, bool lower, bool numbers, bool symbols) =>
                Assert.Throws<TargetInvocationException>(() => Generate(length, upper, lower, numbers, symbols)).InnerException;

            // With length 4 and all four classes requested, each class must appear once. Two
            // hundred rounds give the random choice many chances to break that rule or start with
            // '-' or '('.
            for (var i = 0; i < 200; i++)
            {
                var password = Generate(4, true, true, true, true);
                Assert.Equal(4, password.Length);
                Assert.Contains(password, char.IsUpper);
                Assert.Contains(password, char.IsLower);
                Assert.Contains(password, char.IsDigit);
                Assert.Contains(password, c => !char.IsLetterOrDigit(c));
                Assert.DoesNotContain(password[0], "-(");
            }
            // With only numbers requested, every character is a digit.
            Assert.Matches("^[0-9]{6}$", Generate(6, false, false, true, false));
            Assert.Matches("^[a-z]$", Generate(1, false, true, false, false));

            // Length 0 is out of range.
            Assert.IsType<ArgumentOutOfRangeException>(Refusal(0, false, true, false, false));
            // Length 3 is out of range when four classes are requested, since each class needs at
            // least one character.
            Assert.IsType<ArgumentOutOfRangeException>(Refusal(3, true, true, true, true));
            // A nonzero length with no class requested is refused with InvalidOperationException
            // rather than an argument error.
            Assert.IsType<InvalidOperationException>(Refusal(8, false, false, false, false));
        }

        /// <summary>
        /// Group provisioning rules: adding by name, RID and SID, exact membership with JIT members
        /// kept, exclusions, unknown members and RIDs, and two items naming one group.
        /// </summary>
        [Fact]
        public void LssProvisioningMembershipRulesAddExcludeRemoveAndSpareJitMembers()
        {
            using var macos = new MacStandIns();
            foreach (var user in new[] { "keep", "jit", "stale", "gone", "bob" })
                macos.AddUser(user, "pw", admin: false);
            macos.Run("dseditgroup -o create exact && dseditgroup -o create loose");
            // exact starts as keep, jit, stale; loose starts as keep, stale, gone.
            macos.Run("for u in keep jit stale; do dseditgroup -o edit -a $u -t user exact; done; for u in keep stale gone; do dseditgroup -o edit -a $u -t user loose; done");
            using var host = new AgentTestHost(withServer: false);
            var jit = Path.Combine(host.Configuration.FullName, "jit.db");
            CreateJitDatabase(jit, "EXACT", "Jit");
            var bobRid = int.Parse(macos.Run("id -P bob | cut -d: -f3"));

            // exact, with exact membership: keep by name plus bob by RID, with stale removed and
            // jit kept through JIT, gives bob, jit, keep.
            var exact = new ProvisionedUserGroupResourceContract { ItemId = Guid.NewGuid(), AccountName = "exact", ExactMembership = true };
            exact.IncludeProvisionedUsers.Add(new PrincipalContract { AccountName = "keep" });
            exact.IncludeBuiltinUsers.Add(new PrincipalContract { RelativeId = bobRid });
            // loose, without exact membership: only the excluded gone leaves. The unknown excluded
            // name nobodyhere causes no error, and stale stays.
            var loose = new ProvisionedUserGroupResourceContract { ItemId = Guid.NewGuid(), AccountName = "loose" };
            loose.ExcludeProvisionedUsers.Add(new PrincipalContract { AccountName = "gone" });
            loose.ExcludeProvisionedUsers.Add(new PrincipalContract { AccountName = "nobodyhere" });
            // fresh does not exist yet; it is created with keep, who is named only by the SID
            // dsmemberutil reports.
            var created = new ProvisionedUserGroupResourceContract { ItemId = Guid.NewGuid(), AccountName = "fresh" };
            created.IncludeUsers.Add(new PrincipalContract { Sid = macos.Run("dsmemberutil getsid -U keep") });
            // A second item for loose whose only included user does not exist makes Run throw.
            var missingMember = new ProvisionedUserGroupResourceContract { ItemId = Guid.NewGuid(), AccountName = "loose" };
            missingMember.IncludeProvisionedUsers.Add(new PrincipalContract { AccountName = "nobodyhere" });
            // A group named only by an unknown RelativeId makes Run throw, and no group is created
            // under its name.
            var missingByRid = new ProvisionedUserGroupResourceContract { ItemId = Guid.NewGuid(), AccountName = "other", RelativeId = 4242 };
            var twice = new ProvisionedUserGroupResourceContract { ItemId = Guid.NewGuid(), AccountName = "twice" };
            twice.IncludeProvisionedUsers.Add(new PrincipalContract { AccountName = "keep" });
            var again = new ProvisionedUserGroupResourceContract { ItemId = Guid.NewGuid(), AccountName = "twice" };
            again.IncludeProvisionedUsers.Add(new PrincipalContract { AccountName = "bob" });
            // The Fake item manager serves all seven items; each run asks only for the ids it is
            // given.
            var items = new BaseClientItemContract[] { exact, loose, created, missingMember, missingByRid, twice, again };
            var sent = new List<string>();

            // Builds a new command over the same JIT file for each run and reports whether it sent
            // an event. The sender records the fourth argument, the event XML.
            bool Provision(params BaseClientItemContract[] groups)
            {
                var command = new ProvisionSecurityCommand(host.State, Fake<IClientItemManager>.Of(items), Fake<ILocalSecurityEventSender>.Of((_, a) => sent.Add((string)a[3])),
                    ServiceLocation.Resolve<ILocalAccountManager>(), Fake<ILocalSecurityClientFactory>.Of(), Fake<IWebEncryptor>.Of(), Fake<IServiceAccount>.Of(), jit);
                var before = sent.Count;
                command.Run(new ParameterValueCollection { new ParameterValue("ProvisionedUserGroupIds", groups.Select(g => g.ItemId).ToArray()) }, CancellationToken.None);
                return sent.Count > before;
            }

            // The first run changes all three groups and sends an event.
            Assert.True(Provision(exact, loose, created));
            Assert.Equal(new[] { "bob", "jit", "keep" }, macos.Members("exact").OrderBy(n => n));
            Assert.Equal(new[] { "keep", "stale" }, macos.Members("loose").OrderBy(n => n));
            Assert.Equal(new[] { "keep" }, macos.Members("fresh"));
            Assert.Contains("User 'jit' is being managed by JIT group membership for group 'exact'", host.Output.ToString());
            // A second run finds nothing to change and sends nothing.
            Assert.False(Provision(exact, loose, created));
            // The message names the missing user with a 0 RID and its account name.
            Assert.Contains("Unable to find requested user: '0, nobodyhere'", Assert.Throws<Exception>(() => Provision(missingMember)).Message);
            Assert.Contains("Unable to provision group with RID 4242", Assert.Throws<Exception>(() => Provision(missingByRid)).Message);
            Assert.False(macos.Exists("groups", "other"));
            // Two items of one group, both changing it: the event holds the group once.
            Assert.True(Provision(twice, again));
            // The last event lists the twice group once, though both items changed it.
            Assert.Single(XElement.Parse(sent.Last()).Elements("resourceInventory"), r => ((string)r.Attribute("name")).EndsWith("\\twice"));
        }

        /// <summary>
        /// A failed password fetch stops provisioning before the account exists.
        /// </summary>
        [Fact]
        public void LssProvisioningCreatesNoAccountWhenItsPasswordCannotBeFetched()
        {
            using var macos = new MacStandIns();
            using var host = new AgentTestHost(withServer: false);
            // The agent gets a certificate named for its own id.
            host.State.AgentCertificates.Certificate = SignatureValidationTests.NewCertificate("CN=" + host.State.Id);
            var user = new ProvisionedUserResourceContract { ItemId = Guid.NewGuid(), AccountName = "erin", PasswordHash = "hash-1", AccountFlags = 512 };
            // Every call on this server throws TimeoutException; the client factory below hands it
            // out.
            var server = Fake<Elderen.Data.Contracts.Agent.LocalSecurity.Services.ILocalSecurity>.Of((_, _) => throw new TimeoutException());
            var command = new ProvisionSecurityCommand(host.State, Fake<IClientItemManager>.Of(new[] { user }), Fake<ILocalSecurityEventSender>.Of(), ServiceLocation.Resolve<ILocalAccountManager>(),
                Fake<ILocalSecurityClientFactory>.Of((_, _) => server), Fake<IWebEncryptor>.Of(), Fake<IServiceAccount>.Of(), Path.Combine(host.Configuration.FullName, "none.db"));
            // The timeout propagates out of Run unchanged.
            Assert.Throws<TimeoutException>(() => command.Run(new ParameterValueCollection { new ParameterValue("ProvisionedUserIds", new[] { user.ItemId }) }, CancellationToken.None));
            // erin is absent, so the password fetch comes before account creation.
            Assert.False(macos.Exists("users", "erin"));
        }

        /// <summary>
        /// Both randomizing and provisioning refuse the account whose name matches the service
        /// account's username.
        /// </summary>
        [Fact]
        public void LssCommandsRefuseTheServiceAccount()
        {
            using var macos = new MacStandIns();
            using var host = new AgentTestHost(withServer: false);
            // Only the Username getter answers, with "_privman"; every other member returns null.
            var serviceAccount = Fake<IServiceAccount>.Of((m, _) => m.Name == "get_Username" ? "_privman" : null);
            var sent = new List<string>();
            var sender = Fake<ILocalSecurityEventSender>.Of((_, a) => sent.Add((string)a[3]));
            var accounts = ServiceLocation.Resolve<ILocalAccountManager>();

            new RandomizePasswordCommand(host.State, accounts, sender, Fake<ILocalSecurityClientFactory>.Of(), Fake<IWebEncryptor>.Of(), serviceAccount)
                .Run(new ParameterValueCollection { new ParameterValue("AccountName", "_PrivMan"), new ParameterValue("PasswordLength", 8), new ParameterValue("UseNumbers", true) }, CancellationToken.None);
            // The refusal is only logged: Run returns normally and sends no event.
            Assert.Empty(sent);
            Assert.Contains("Attempt to randomize password for well-known service account '_privman' not allowed.", host.Output.ToString());

            var user = new ProvisionedUserResourceContract { ItemId = Guid.NewGuid(), AccountName = "_privman" };
            var provision = new ProvisionSecurityCommand(host.State, Fake<IClientItemManager>.Of(new[] { user }), sender, accounts,
                Fake<ILocalSecurityClientFactory>.Of(), Fake<IWebEncryptor>.Of(), serviceAccount, Path.Combine(host.Configuration.FullName, "none.db"));
            // Provisioning the service account throws instead of logging, and creates no account.
            var error = Assert.Throws<Exception>(() => provision.Run(new ParameterValueCollection { new ParameterValue("ProvisionedUserIds", new[] { user.ItemId }) }, CancellationToken.None));
            Assert.Contains("Attempt to provision well-known service account '_privman' not allowed.", error.Message);
            Assert.False(macos.Exists("users", "_privman"));

            // Named by relative id alone.
            macos.AddUser("_privman", "Svc pw!", admin: false);
            // Naming the account only by its relative id is refused as well.
            new RandomizePasswordCommand(host.State, accounts, sender, Fake<ILocalSecurityClientFactory>.Of(), Fake<IWebEncryptor>.Of(), serviceAccount)
                .Run(new ParameterValueCollection { new ParameterValue("RelativeId", int.Parse(macos.Run("id -P _privman | cut -d: -f3"))), new ParameterValue("PasswordLength", 8), new ParameterValue("UseNumbers", true) }, CancellationToken.None);
            Assert.Empty(sent);
            Assert.Equal("Svc pw!", macos.Password("_privman"));
        }

        /// <summary>
        /// Service inventory still hashes program files when the hash database factory is a Fake
        /// that supplies nothing.
        /// </summary>
        [Fact]
        public void LssServiceInventoryHashesProgramFilesWithoutAFileHashDatabase()
        {
            using var macos = new MacStandIns();
            macos.AddDaemon("com.example.backup", "/bin/sh", pid: null);
            using var host = new AgentTestHost(withServer: false);
            var sent = new List<string>();
            // Builds the command directly and captures the single event it sends.
            new LocalServiceInventoryCommand(host.State, Fake<ILocalSecurityEventSender>.Of((_, a) => sent.Add((string)a[3])), ServiceLocation.Resolve<IServiceDetailProvider>(),
                ServiceLocation.Resolve<IHashAlgorithmProvider>(), Fake<IFileHashDatabaseFactory>.Of()).Run(new ParameterValueCollection(), CancellationToken.None);
            var file = XElement.Parse(sent.Single()).Elements("resourceInventory").Single(r => (string)r.Attribute("key") == "/bin/sh");
            Assert.NotEmpty(file.Descendants("resourceTypeKey").Where(k => k.Attribute("Hash") != null));
        }

        /// <summary>
        /// Inventory and local property-list dates stay Gregorian while the current culture is
        /// Thai, whose default calendar is Buddhist.
        /// </summary>
        [Fact]
        public void LssInventoryWritesDatesInTheInvariantCulture()
        {
            using var macos = new MacStandIns();
            macos.AddUser("alice", "pw", admin: false);
            using var host = new AgentTestHost(withServer: false);
            var sent = new List<string>();
            var culture = CultureInfo.CurrentCulture;
            // Changes the current culture for this thread; the finally block puts the earlier
            // culture back even when an assertion fails.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            try
            {
                new LocalUserGroupInventoryCommand(host.State, Fake<ILocalSecurityEventSender>.Of((_, a) => sent.Add((string)a[3])), ServiceLocation.Resolve<ILocalAccountManager>(),
                    ServiceLocation.Resolve<IInventoryCollector<SystemConfig>>()).Run(new ParameterValueCollection(), CancellationToken.None);
                // Local settings too (e.g. schedules.plist run times) keep Gregorian dates.
                var when = new DateTime(2026, 5, 6, 7, 8, 9, DateTimeKind.Utc);
                var plist = Zendedex.Agent.Common.PropertyLists.PropertyList.Parse("<plist version=\"1.0\"><dict/></plist>");
                plist.Set("run", when);
                // Compared after ToUniversalTime, so a value read back in local time still matches
                // the stored UTC time.
                Assert.Equal(when, plist.GetValueForKey("run", DateTime.MinValue).ToUniversalTime());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // Checked after the culture is restored. The c2 date in a row must begin with the
            // current Gregorian year and a dash.
            Assert.Contains(XElement.Parse(sent.Single()).Descendants("row"), r => ((string)r.Attribute("c2"))?.StartsWith(DateTime.Now.Year + "-") == true);
        }

        // ---- helpers ----

        /// <summary>Names a new credential of the stand-in (clear password, encrypted when served) in the Mac configuration policy.</summary>
        private static void NameCredential(AgentTestHost host, string userName, string password)
        {
            // A fresh credential id, so the credential files never collide with earlier ones.
            var credentialId = Guid.NewGuid();
            var policyFile = Path.Combine(host.ServerData.FullName, "policies", "agent-configuration.xml");
            // Reads the existing agent configuration policy and replaces its credential list with
            // this single id.
            var policy = ManagementData.ReadFile<MacAgentConfigurationContract>(policyFile);
            policy.AgentCredentialIds = new List<Guid> { credentialId };
            ManagementData.WriteFile(policyFile, policy);
            // The credential item holds only the user name; the clear-text password goes into a
            // separate .password file next to it.
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "credentials", credentialId + ".xml"), new CredentialContract { UserName = userName });
            WriteFile(host.ServerData, "credentials/" + credentialId + ".password", password);
        }

        /// <summary>A server task running the command: its client command item and the pending instance.</summary>
        private static Guid AddTask(AgentTestHost host, string verb, string noun, params ParameterValue[] input)
        {
            // Each task gets its own client command item, named verb-noun, for example
            // Invoke-ServiceInventory.
            var commandId = Guid.NewGuid();
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "items", commandId + ".xml"),
                new ClientCommandContract { ItemId = commandId, Name = verb + "-" + noun, VerbName = verb, NounName = noun });
            // Input starts empty and takes the given values in order; with none given, the task
            // runs without parameters.
            var task = new PendingTaskExecutionInstance { InstanceId = Guid.NewGuid(), CommandId = commandId, Input = new ParameterValueCollection() };
            foreach (var value in input)
                task.Input.Add(value);
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "tasks", task.InstanceId + ".xml"), task);
            return task.InstanceId;
        }

        /// <summary>The inventory event of the first event uploaded to the stand-in.</summary>
        private static XElement WaitForUpload(AgentTestHost host)
        {
            var uploads = Path.Combine(host.ServerData.FullName, "uploads");
            // Waits, with a limit of 60, for any *.evt.xml file under uploads; the agent's output
            // is the failure message on a timeout.
            Assert.True(AgentTestHost.WaitFor(() => Directory.Exists(uploads) && Directory.GetFiles(uploads, "*.evt.xml").Length > 0, 60), host.Output.ToString());
            // Single fails the test if more than one event was uploaded by this point.
            var file = Directory.GetFiles(uploads, "*.evt.xml").Single();
            // The event's EventXml element holds the inventory as text, which is parsed again into
            // XML.
            return XElement.Parse((string)XElement.Load(file).Element(Agent + "EventXml"));
        }

        /// <summary>
        /// The list of requests the server recorded for this agent, read from
        /// local-security/&lt;agent id&gt;.xml.
        /// </summary>
        private static List<LocalSecurityRequest> Requests(AgentTestHost host) =>
            ManagementData.ReadFile<List<LocalSecurityRequest>>(Path.Combine(host.ServerData.FullName, "local-security", host.State.Id + ".xml"));

        /// <summary>Undoes the web encryption with the stand-in server's key: [length][thumbprint][RSA-OAEP-SHA1(UTF-16)].</summary>
        private static string WebDecrypt(AgentTestHost host, string base64)
        {
            // Layout: byte 0 is the thumbprint length n, bytes 1 to n are the thumbprint, and the
            // rest is ciphertext. With a 20-byte SHA-1 certificate hash, bytes[0] is 20 and the
            // ciphertext starts at byte 21.
            var bytes = Convert.FromBase64String(base64);
            using var server = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(host.ServerData.FullName, "server.pfx"), null);
            // The thumbprint must be the server certificate's hash, which shows the password was
            // encrypted for that server.
            Assert.Equal(server.GetCertHash(), bytes.Skip(1).Take(bytes[0]).ToArray());
            using var key = server.GetRSAPrivateKey();
            // The plaintext is UTF-16 little-endian, so Encoding.Unicode reads it back.
            return Encoding.Unicode.GetString(key.Decrypt(bytes.Skip(1 + bytes[0]).ToArray(), RSAEncryptionPadding.OaepSHA1));
        }

        /// <summary>The JIT database (tables Users and ManagedPids) with one managed member.</summary>
        private static void CreateJitDatabase(string path, string group, string user)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // Pooling is off, so disposing the connection closes the file instead of keeping it
            // open in a pool while the agent reads it.
            using var connection = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            connection.Open();
            using var command = connection.CreateCommand();
            // One user with id 1, and one ManagedPids row tying that user to the group by name.
            // Both flags and when_to_remove are filled from the single $none parameter.
            command.CommandText = "CREATE TABLE Users (user_id INTEGER PRIMARY KEY, name TEXT);" +
                "CREATE TABLE ManagedPids (pid_id INTEGER PRIMARY KEY, pid INTEGER, user_id INTEGER REFERENCES Users(user_id) ON DELETE CASCADE, managed_group TEXT, flags INTEGER, when_to_remove INTEGER);" +
                "INSERT INTO Users (user_id, name) VALUES ($id, $user);" +
                "INSERT INTO ManagedPids (pid, user_id, managed_group, flags, when_to_remove) VALUES ($pid, $id, $group, $none, $none);";
            // Binds every named parameter of the batch; $id and $none each appear in two
            // statements and are bound once.
            foreach (var (name, value) in new (string, object)[] { ("$id", 1), ("$user", user), ("$pid", 100), ("$group", group), ("$none", 0) })
                command.Parameters.AddWithValue(name, value);
            command.ExecuteNonQuery();
        }

        private static void WriteFile(DirectoryInfo folder, string relativePath, string text)
        {
            // The relative path may contain '/', for example credentials/<id>.password; the
            // missing folders are created first.
            var path = System.IO.Path.Combine(folder.FullName, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Password changes go through sysadminctl without any password in its arguments, with or
        /// without admin credentials.
        /// </summary>
        [Fact]
        public void LssPasswordResetsKeepThePasswordsOffTheCommandLine()
        {
            using var macos = new MacStandIns();
            macos.AddUser("ladmin", "Adm1n pass!", admin: true);
            macos.AddUser("alice", "old", admin: false);
            // A sysadminctl ahead of the stand-in that keeps the arguments it is given.
            File.WriteAllText(macos.Path("sysadminctl"), $"#!/bin/bash\necho \"$*\" >> {macos.Path("arguments")}\nexec {AgentTestHost.RepositoryRoot}/stubs/macos/bin/sysadminctl \"$@\"\n");
            // Owner read and execute only; bash needs read access to run the script.
            File.SetUnixFileMode(macos.Path("sysadminctl"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
            // Puts the store folder ahead of the stub folder, so the wrapper is found first.
            // Dispose restores the PATH captured before either change.
            Environment.SetEnvironmentVariable("PATH", macos.Path() + ":" + Environment.GetEnvironmentVariable("PATH"));
            // The Fake service account is supported and answers ladmin's name and password; all
            // other members return null.
            var serviceAccount = Fake<IServiceAccount>.Of((m, _) => m.Name == "get_IsSupported" ? true : m.Name == "get_Username" ? "ladmin" : m.Name == "get_GetPassword" ? "Adm1n pass!" : null);
            var runner = new Zendedex.Agent.LocalSecurity.Mac.MacScriptRunner(Fake<Zendedex.Agent.Common.Configuration.ILocalConfigurationManager>.Of(), serviceAccount);

            runner.SetLocalUserAccountPassword(CancellationToken.None, "alice", "N3w pass!");
            Assert.Equal("N3w pass!", macos.Password("alice"));
            // The admin-credential form, with a new password that contains a single quote.
            runner.SetLocalUserAccountPassword(CancellationToken.None, "alice", "0ther pass'", "ladmin", "Adm1n pass!");
            Assert.Equal("0ther pass'", macos.Password("alice"));
            // Each password used here contains "pass", so any password reaching the command line
            // would show up in the logged arguments.
            Assert.DoesNotContain("pass", File.ReadAllText(macos.Path("arguments")));
        }

        /// <summary>
        /// A group id is found from a group SID, and a service whose ProgramArguments repeat an
        /// option prefix is still read.
        /// </summary>
        [Fact]
        public void LssGroupIdsBySidAndServicesWithARepeatedArgumentAreRead()
        {
            using var macos = new MacStandIns();
            macos.AddDaemon("com.example.exporter", "/bin/sh", pid: null);
            // Adds two --collector arguments after the program in ProgramArguments. The match text
            // depends on the exact plist layout that AddDaemon writes.
            macos.Edit("launchd", "com.example.exporter.plist", "</string>\n\t</array>", "</string>\n\t\t<string>--collector=cpu</string>\n\t\t<string>--collector=mem</string>\n\t</array>");
            using var host = new AgentTestHost(withServer: false);
            var token = CancellationToken.None;

            // The SID comes from dsmemberutil for admin, and the runner maps it back to group id
            // 80.
            Assert.Equal(80, ServiceLocation.Resolve<Zendedex.Agent.LocalSecurity.Mac.IMacScriptRunner>().GetIdForGroupBySid(token, macos.Run("dsmemberutil getsid -G admin")));
            var service = ServiceLocation.Resolve<IServiceDetailProvider>().GetServices(token).Single();
            // The program is still the first argument, and a job without ProcessType is reported
            // as a daemon.
            Assert.Equal(("/bin/sh", "daemon"), (service.Program, service.SpawnType));
        }

        /// <summary>
        /// The macOS command stand-ins (stubs/macos/bin) first on PATH, over a temporary store, for
        /// the commands this process and the agent run by name.
        /// </summary>
        internal sealed class MacStandIns : IDisposable
        {
            /// <summary>
            /// PATH as it was when this instance was made; Dispose restores it.
            /// </summary>
            private readonly string _path = Environment.GetEnvironmentVariable("PATH");
            /// <summary>
            /// Earlier store setting, possibly null; Dispose puts it back.
            /// </summary>
            private readonly string _store = Environment.GetEnvironmentVariable("MACOS_STUB_STORE");
            /// <summary>
            /// A new folder per instance, so tests never share users, groups or jobs.
            /// </summary>
            private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("macos-stubs-");

            public MacStandIns()
            {
                // Prepends the stub tools, so both this process and the agent resolve dscl,
                // sysadminctl and the others to them.
                Environment.SetEnvironmentVariable("PATH", System.IO.Path.Combine(AgentTestHost.RepositoryRoot, "stubs", "macos", "bin") + ":" + _path);
                Environment.SetEnvironmentVariable("MACOS_STUB_STORE", _folder.FullName);
            }

            /// <summary>
            /// Joins the store folder with the given parts; with no parts it returns the folder
            /// itself.
            /// </summary>
            public string Path(params string[] parts) => System.IO.Path.Combine(new[] { _folder.FullName }.Concat(parts).ToArray());

            public bool Exists(params string[] parts) => File.Exists(Path(parts));

            /// <summary>
            /// Reads one record file, for example Record("users", "alice") reads users/alice.
            /// </summary>
            public string Record(string kind, string name) => File.ReadAllText(Path(kind, name));

            /// <summary>
            /// Asserts that the text is present, so an edit that matches nothing fails the test
            /// rather than silently changing nothing. Replace changes every occurrence.
            /// </summary>
            public void Edit(string kind, string name, string text, string replacement)
            {
                var record = Record(kind, name);
                Assert.Contains(text, record);
                File.WriteAllText(Path(kind, name), record.Replace(text, replacement));
            }

            /// <summary>
            /// The stub store keeps each user's current password in clear text under
            /// passwords/&lt;user&gt;.
            /// </summary>
            public string Password(string user) => File.ReadAllText(Path("passwords", user));

            /// <summary>
            /// sed prints the GroupMembership value without its label; splitting on spaces and
            /// dropping empty entries gives an empty array for a group with no members.
            /// </summary>
            public string[] Members(string group) =>
                Run("dscl . read /Groups/" + group + " | sed -n 's/^GroupMembership: *//p'").Split(' ', StringSplitOptions.RemoveEmptyEntries);

            public void AddUser(string name, string password, bool admin)
            {
                // sysadminctl's stderr is discarded. Each step runs only if the one before
                // succeeded, and admin users are also added to the admin group.
                Run($"sysadminctl -addUser {name} 2>/dev/null && dscl . -passwd /Users/{name} '{password}'" + (admin ? $" && dseditgroup -o edit -a {name} -t user admin" : ""));
            }

            public void AddDaemon(string label, string program, int? pid, string processType = null)
            {
                Run("launchctl list > /dev/null");
                // Writes a plist with Label and a ProgramArguments array holding only the program.
                // ProcessType is added only when one is given.
                File.WriteAllText(Path("launchd", label + ".plist"),
                    $"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n\t<key>Label</key>\n\t<string>{label}</string>\n\t<key>ProgramArguments</key>\n\t<array>\n\t\t<string>{program}</string>\n\t</array>\n" +
                    (processType == null ? "" : $"\t<key>ProcessType</key>\n\t<string>{processType}</string>\n") + "</dict>\n</plist>\n");
                if (pid.HasValue)
                    File.WriteAllText(Path("launchd", label + ".pid"), pid.ToString());
            }

            /// <summary>Runs a shell command line with the stand-ins; its trimmed output.</summary>
            public string Run(string commandLine)
            {
                // Runs the line under bash -c with stdout captured. stderr is not redirected.
                using var process = Process.Start(new ProcessStartInfo("/bin/bash", new[] { "-c", commandLine }) { RedirectStandardOutput = true });
                // Reads all output before WaitForExit, so a full pipe cannot block the child while
                // the test waits for it.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A nonzero exit fails the test, with the command line in the message.
                Assert.True(process.ExitCode == 0, $"'{commandLine}' failed.");
                // Trimmed, so output such as id -P's trailing newline does not break int.Parse.
                return output.Trim();
            }

            public void Dispose()
            {
                // Restores both variables; setting a variable to null removes it, so a store
                // variable absent before stays absent.
                Environment.SetEnvironmentVariable("PATH", _path);
                Environment.SetEnvironmentVariable("MACOS_STUB_STORE", _store);
            }
        }
    }
}
