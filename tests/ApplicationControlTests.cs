using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Elderen;
using Elderen.Data.Contracts.Agent.ApplicationControl.Policies;
using Elderen.Data.Contracts.Agent.Constants;
using Elderen.Data.Contracts.Agent.FileInventory.Filters;
using Microsoft.Data.Sqlite;
using Xunit;
using Zendedex.Agent.ApplicationControl.Database;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.PropertyLists;
using Zendedex.Stubs.ManagementServer;

namespace Zendedex.Agent.Tests
{
    public class ApplicationControlTests
    {
        /// <summary>The schema the native component writes (see notes on application control).</summary>
        private const string Schema = @"
CREATE TABLE AcAction(Id INTEGER PRIMARY KEY AUTOINCREMENT, FilePath char(256) NULL, UserSid char(256) NULL, PolicyId char(38) NULL,
  ActionsAppliedUTC timestamp NOT NULL, EventId char(38) NULL, CommandLine char(256) NULL);
CREATE TABLE AcActionFileHash(Id INTEGER PRIMARY KEY AUTOINCREMENT, AcActionId INTEGER NOT NULL REFERENCES AcAction(Id) ON DELETE CASCADE,
  AlgorithmId TEXT NULL, HashBase64 TEXT NULL);
CREATE TABLE AcJustification(Id INTEGER PRIMARY KEY AUTOINCREMENT, FilePath char(256), UserSid char(256), PolicyId char(38),
  Justification char(4096), ActionsAppliedUTC timestamp NOT NULL, EventId char(38), CommandLine char(256));
CREATE TABLE AcJustificationFileHash(Id INTEGER PRIMARY KEY AUTOINCREMENT, AcJustificationId INTEGER NOT NULL REFERENCES AcJustification(Id) ON DELETE CASCADE,
  AlgorithmId TEXT, HashBase64 TEXT);
CREATE TABLE AcFiles(FilePath char(1024) NOT NULL PRIMARY KEY, Bundle int NOT NULL, Processed int NOT NULL);";

        /// <summary>
        /// Every hash row in both tests is stored under this algorithm id, written as its Guid
        /// string.
        /// </summary>
        private static readonly Guid Sha1 = Security.Cryptography.Algorithms.HashAlgorithms.SHA1Id;

        [Fact]
        public void PoliciesGoToAcsConfigPlistAndActionsAndJustificationsAreSentThenDeleted()
        {
            using var stubs = new LocalSecurityTests.MacStandIns();
            using var host = new AgentTestHost();
            // A filter with no exclude list still brings in the filter it includes.
            var included = new FileSpecificationFilterContract { ItemId = Guid.NewGuid(), FileSpec = "*.app" };
            var filter = new FileSpecificationFilterContract { ItemId = Guid.NewGuid(), FileSpec = "*", ExcludeFilterIds = null, IncludeFilterIds = { included.ItemId } };
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "items", "included.xml"), included);
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "items", "filter.xml"), filter);
            // The policy names only the outer filter, so the included filter can reach the agent
            // only through IncludeFilterIds; the client-item check further down depends on that.
            var policy = new ApplicationControlPolicyContract { ItemId = Guid.NewGuid(), Name = "Block tools", ApplicationActionIds = new List<Guid>(), PositiveFileFilterIds = new List<Guid> { filter.ItemId } };
            var config = new ApplicationControlConfigPolicyContract { ItemId = Guid.NewGuid(), Name = "AC settings", Priority = 1 };
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "policies", "ac-policy.xml"), policy);
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "policies", "ac-config.xml"), config);
            // The setting is written before StartService so it is already in place when the
            // component first reads its configuration.
            host.Settings("acsagentconfig").SetValue("sendEventsIntervalMs", 11000);

            // The two real files give the agent something to hash; each file holds its own name as
            // ASCII bytes.
            var files = Directory.CreateTempSubdirectory("zendedex-ac-").FullName;
            var tool = FileInventoryTests.Write(files, "tool", Encoding.ASCII.GetBytes("tool"));
            var seen = FileInventoryTests.Write(files, "seen", Encoding.ASCII.GetBytes("seen"));
            // The event database sits under the configuration folder's Events directory. Its
            // folder is created first because SQLite creates the database file but not the missing
            // directories.
            string events = Path.Combine(host.Configuration.FullName, "Events", "ACEvents11.db");
            Directory.CreateDirectory(Path.GetDirectoryName(events));
            Sql(events, Schema);
            // A local user of the macOS stand-ins' store, resolved back to its name by the agent.
            using var getsid = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Path.Combine(AgentTestHost.RepositoryRoot, "stubs", "macos", "bin", "dsmemberutil"), "getsid -U daemon") { RedirectStandardOutput = true });
            var userSid = getsid.StandardOutput.ReadToEnd().Trim();
            // All five inserts run as one command, so each last_insert_rowid() returns the parent
            // row inserted just before it. The action and the justification share the same path,
            // user, policy and hash, and the AcFiles row marks the seen file as not yet processed.
            Sql(events, "INSERT INTO AcAction(FilePath, UserSid, PolicyId, ActionsAppliedUTC, CommandLine) VALUES($p, $sid, $id, $acted, $cmd);" +
                "INSERT INTO AcActionFileHash(AcActionId, AlgorithmId, HashBase64) VALUES(last_insert_rowid(), $alg, $hash);" +
                "INSERT INTO AcJustification(FilePath, UserSid, PolicyId, Justification, ActionsAppliedUTC) VALUES($p, $sid, $id, $why, $justified);" +
                "INSERT INTO AcJustificationFileHash(AcJustificationId, AlgorithmId, HashBase64) VALUES(last_insert_rowid(), $alg, $hash);" +
                "INSERT INTO AcFiles(FilePath, Bundle, Processed) VALUES($seen, $no, $no);",
                ("$p", tool), ("$id", policy.ItemId.ToString("B")), ("$alg", Sha1.ToString()), ("$seen", seen), ("$sid", userSid), ("$acted", "2024-05-01 12:00:00"),
                ("$cmd", "tool --run"), ("$hash", "AAEC"), ("$why", "needed for work"), ("$justified", "2024-05-02 08:30:00"), ("$no", "0"));

            // Everything the agent reads at start is in place before this call: server items,
            // settings and the event database.
            host.StartService();

            // The policies, the server URL and the machine id reach the native configuration.
            string plistPath = Path.Combine(host.Configuration.FullName, "acs-config.plist");
            PropertyList plist = null;
            // The plist is reopened on each poll and kept in plist, so the asserts that follow
            // read the copy that first held two enabled policies.
            Assert.True(AgentTestHost.WaitFor(() => File.Exists(plistPath) && (plist = PropertyList.Open(plistPath, false))
                .GetValueForKey<IEnumerable<object>>("enabled_policies", new object[0]).Count() == 2, 40), host.Output.ToString());
            // Each id is parsed back to a Guid and both sides are sorted, so neither the order in
            // the plist array nor the id's string form affects the comparison.
            Assert.Equal(new[] { policy.ItemId, config.ItemId }.OrderBy(g => g), plist.GetValueForKey<IEnumerable<object>>("enabled_policies", null).Select(p => new Guid(p.ToString())).OrderBy(g => g));
            Assert.Equal(host.State.TmsBaseUrl, plist.GetValueForKey("base_url", ""));
            Assert.Equal(host.State.Id.ToString(), plist.GetValueForKey("machine_id", ""));
            Assert.Equal(host.State.PlatformId.ToString(), plist.GetValueForKey("server_id", ""));
            Assert.EndsWith(".db", plist.GetValueForKey("client_items_db", ""));
            // The filters become items of interest, fetched as the core agent fetches them.
            var items = ServiceLocation.Resolve<IClientItemManager>();
            // UpdateUnknownClientItems runs on every poll so that pending items get fetched. The
            // check passes once the included filter, not just the one the policy names, is among
            // the file filters.
            Assert.True(AgentTestHost.WaitFor(() => items.UpdateUnknownClientItems() != null && items.GetItemsByType(ClientItemTypes.FileFilter).ContainsKey(included.ItemId)), host.Output.ToString());

            // One event with the action and the justification rows, then the rows are gone.
            string uploads = Path.Combine(host.ServerData.FullName, "uploads");
            string evt = null;
            // The upload is found by the justification text, so a match shows that the action and
            // the justification went out in the same event.
            Assert.True(AgentTestHost.WaitFor(() => (evt = AgentTestHost.Uploaded(uploads, "needed for work")) != null, 40), host.Output.ToString());
            // The event text is decoded so that quotes and CDATA markers can be matched literally.
            evt = System.Net.WebUtility.HtmlDecode(evt);
            Assert.Contains($"c1=\"{policy.ItemId:B}\"", evt);
            // Neither stored timestamp has a zone. The event reports each one in round-trip form
            // with a +00:00 offset, so both are taken as UTC.
            Assert.Contains("c3=\"2024-05-01T12:00:00.0000000+00:00\"", evt);
            Assert.Contains("c4=\"2024-05-02T08:30:00.0000000+00:00\"", evt);
            Assert.Contains("<c8><![CDATA[tool --run]]></c8>", evt);
            Assert.Contains($"<c6><![CDATA[{tool}]]></c6>", evt);
            Assert.Contains("Hash=\"AAEC\"", evt);
            // The user appears as machine name and account, resolved from the SID the tool gave,
            // rather than as the SID.
            Assert.Contains($"{Environment.MachineName}\\daemon", evt);
            // Deletion follows the upload, so it is awaited. The hash rows must then be gone
            // through ON DELETE CASCADE, while the seen file's row stays but is marked processed.
            Assert.True(AgentTestHost.WaitFor(() => Count(events, "AcAction") == 0 && Count(events, "AcJustification") == 0), host.Output.ToString());
            Assert.Equal(0, Count(events, "AcActionFileHash"));
            Assert.Equal(1L, Scalar(events, "SELECT Processed FROM AcFiles"));

            // The files met are in the file-hash cache: the seen one hashed here, the acted-on one with the given hash.
            using var db = ServiceLocation.Resolve<IFileHashDatabaseFactory>().Create();
            // The test hashes the seen file itself and uses the first of its hash values for the
            // lookup. The acted-on file is found by the hash stored in the event database, not by
            // its content.
            var hash = ServiceLocation.Resolve<Common.Security.Cryptography.IHashAlgorithmProvider>().GetAllHashesForFile(seen).Values.First();
            Assert.Equal("seen", db.GetFileItemsForHashes(new[] { hash }).Single().Name);
            Assert.Equal("tool", db.GetFileItemsForHashes(new[] { "AAEC" }).Single().Name);
        }

        [Fact]
        public void OnlyRowsTaggedForTheRunAreDeletedAndAClearedTagLeavesThemForTheNextPass()
        {
            // This test uses a bare database with no agent running, and calls the event database
            // class directly.
            string events = Path.Combine(Directory.CreateTempSubdirectory("zendedex-acdb-").FullName, "ACEvents11.db");
            Sql(events, Schema);
            AddAction(events, "/bin/a");
            var first = Guid.NewGuid();
            using (var db = new AcsEventDatabase(events))
            {
                // Reading with a run id tags the rows it returns; at this point only /bin/a
                // exists.
                Assert.Single(db.GetEventsToReport(first));
                AddAction(events, "/bin/b");                  // written by the native side during the pass
                db.ClearEventsToReport(first);                // the pass failed
            }

            var second = Guid.NewGuid();
            using (var db = new AcsEventDatabase(events))
            {
                // After the failed pass, /bin/a is reported again together with /bin/b, which was
                // added after the first read. A cleared tag therefore loses no row.
                Assert.Equal(new[] { "/bin/a", "/bin/b" }, db.GetEventsToReport(second).Select(a => a.FilePath).OrderBy(p => p));
                AddAction(events, "/bin/c");
                // /bin/c is added after the second read, so it has no tag, and the delete must
                // leave it in place.
                db.DeleteEventsToReport(second);
            }
            Assert.Equal("/bin/c", Scalar(events, "SELECT FilePath FROM AcAction"));
            // Exactly one hash row is left, the one for /bin/c; the others were removed with their
            // actions through the cascade.
            Assert.Equal(1L, Scalar(events, "SELECT COUNT(*) FROM AcActionFileHash"));
        }

        /// <summary>
        /// Adds an action and its hash row in one command so that last_insert_rowid() links them.
        /// Each call uses a new braced policy id and the same hash.
        /// </summary>
        private static void AddAction(string events, string path) =>
            Sql(events, "INSERT INTO AcAction(FilePath, UserSid, PolicyId, ActionsAppliedUTC) VALUES($p, $sid, $id, $acted);" +
                "INSERT INTO AcActionFileHash(AcActionId, AlgorithmId, HashBase64) VALUES(last_insert_rowid(), $alg, $hash);",
                ("$p", path), ("$sid", "S-1-5-18"), ("$id", Guid.NewGuid().ToString("B")), ("$acted", "2024-05-01 12:00:00"), ("$alg", Sha1.ToString()), ("$hash", "AAEC"));

        private static long Count(string database, string table) => (long)Scalar(database, "SELECT COUNT(*) FROM " + table);

        /// <summary>
        /// Returns the first column of the first row. SQLite returns COUNT(*) as a long, which the
        /// cast in Count relies on.
        /// </summary>
        private static object Scalar(string database, string sql)
        {
            // With pooling off, disposing the connection closes the file, leaving the database
            // free for the agent and for the next helper call.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Pooling = false }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        private static void Sql(string database, string sql, params (string Name, string Value)[] parameters)
        {
            // Pooling is off here for the same reason as in Scalar: each call closes the file when
            // it returns.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = database, Pooling = false }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA foreign_keys = ON;" + sql;
            // Every parameter is bound as a string; SQLite's column affinity stores '0' in the int
            // columns as the integer 0.
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value);
            command.ExecuteNonQuery();
        }
    }
}
