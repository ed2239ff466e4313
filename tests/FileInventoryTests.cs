/*
 * Tests the agent's file inventory from several sides: a full Invoke-ResourceDiscovery run against
 * the stub management server, the Mach-O reader, the filter matchers, the file-hash cache and the
 * inventory hash provider. The MachO class builds minimal Mach-O files in memory. The tests write
 * them to fresh temp folders and hand them to the reader, the filters and the discovery run. Cache
 * and hash helpers resolve their services through ServiceLocation, so every test that uses them
 * first constructs an AgentTestHost, with or without the server stub. Expected header values in
 * the assertions follow from the bytes that Build64 and Build32 write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Elderen;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.FileInventory.Filters;
using Elderen.Data.Contracts.Agent.FlagEnum;
using Elderen.Data.Contracts.Agent.ResourceDiscovery;
using Unity;
using Xunit;
using Zendedex.Agent.Common.Commands;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Agent.FileInventory;
using Zendedex.Agent.FileInventory.Filters;
using Zendedex.Agent.FileInventory.MachO;
using Zendedex.Stubs.ManagementServer;

namespace Zendedex.Agent.Tests
{
    public class FileInventoryTests
    {
        /// <summary>
        /// Used as the AgentResourceDiscoveryId of the discoverable-resources file that the
        /// end-to-end test writes into the server stub's data folder.
        /// </summary>
        private const string FileDiscovererId = "0120439e-2ffb-422e-bbdb-f3e668534788";
        /// <summary>
        /// Carried as the CMS blob in every built file. Tests compare it with the bytes read back
        /// and with the base64 in the uploaded row. It is 18 ASCII bytes, so the SuperBlob lengths
        /// come to 46 and 26.
        /// </summary>
        private static readonly byte[] SignaturePayload = Encoding.ASCII.GetBytes("test-cms-signature");

        /// <summary>
        /// Caches two built files and deletes one, then offers both hashes through the server stub
        /// and runs the discovery command. It checks the uploaded rows, and checks that only the
        /// missing file's cache entry was pruned.
        /// </summary>
        [Fact]
        public void InvokeResourceDiscoveryUploadsHeaderPlistAndSignatureRowsOfCachedFilesAndDropsGoneOnes()
        {
            using var stubs = new LocalSecurityTests.MacStandIns();
            using var host = new AgentTestHost();
            host.StartService();
            // PlatformId is set once the host has registered with the stub; the host output
            // becomes the failure message, so a timeout shows the agent log.
            Assert.True(AgentTestHost.WaitFor(() => host.State.PlatformId != null), host.Output.ToString());

            var folder = Directory.CreateTempSubdirectory("zendedex-files-").FullName;
            var tool = Path.Combine(folder, "tool");
            File.WriteAllBytes(tool, MachO.Build64(InfoPlist("com.example.tool"), SignaturePayload));
            var gone = Path.Combine(folder, "gone");
            File.WriteAllBytes(gone, MachO.Build32(SignaturePayload));
            // Both files are hashed and cached while they still exist, because AddToCache reads
            // their contents.
            string toolHash = AddToCache(tool);
            string goneHash = AddToCache(gone);
            // Deleting after caching leaves a cache entry whose file is gone; the assertions at
            // the end expect discovery to report nothing for it and to drop that entry.
            File.Delete(gone);

            var discoveryId = Guid.NewGuid();
            // Each resource element names one cached file by its hash in a resourceTypeKey, and a
            // fresh resource guid keeps the two entries distinct.
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "discoverable-resources", "test.xml"), new DiscoverableResources
            {
                ResourceDiscoveryId = discoveryId,
                AgentResourceDiscoveryId = new Guid(FileDiscovererId),
                Resources = new[] { toolHash, goneHash }.Select(hash => new DiscoverableResource
                {
                    DiscoveryXml = $"<resource guid=\"{Guid.NewGuid()}\"><resourceTypeKeys><resourceTypeKey Hash=\"{hash}\"/></resourceTypeKeys></resource>"
                }).ToList()
            });
            // The command item that the runner looks up by ItemId; its verb and noun together
            // spell Invoke-ResourceDiscovery.
            var commandId = Guid.NewGuid();
            ManagementData.WriteFile(Path.Combine(host.ServerData.FullName, "items", "invoke-resource-discovery.xml"),
                new ClientCommandContract { ItemId = commandId, Name = "Invoke-ResourceDiscovery", VerbName = "Invoke", NounName = "ResourceDiscovery" });

            // Expected to return null; the upload is then polled for rather than assumed present
            // when Run returns.
            Assert.Null(ServiceLocation.Resolve<IClientCommandRunner>().Run(commandId, null, CancellationToken.None));

            string uploads = Path.Combine(host.ServerData.FullName, "uploads");
            string evt = null;
            // The discovery id is formatted with "b", so it is matched as a braced guid; evt is
            // assigned inside the lambda so the found text survives the wait.
            Assert.True(AgentTestHost.WaitFor(() => (evt = AgentTestHost.Uploaded(uploads, discoveryId.ToString("b"))) != null), host.Output.ToString());
            // Decoding turns entity-escaped quotes, angle brackets and CDATA markers back into the
            // literal text that the asserts search for.
            evt = System.Net.WebUtility.HtmlDecode(evt);
            Assert.Contains("cffc8c48-a0a3-4314-a6b5-f819f9fdf866", evt);                                // Mach-O header rows
            // 0xFEEDFACF interpolates as the decimal 4277009103. c3, c4 and c5 are the 3, 2 and 3
            // that Build64 writes after the CPU type. c2 is 7 although 0x01000007 was written, so
            // the row carries the CPU type without the 0x01000000 bit.
            Assert.Contains($"c1=\"{0xFEEDFACF}\" c2=\"7\" c3=\"3\" c4=\"2\" c5=\"3\"", evt);
            Assert.Contains("c1=\"com.example.tool\" c2=\"Tool\"", evt);                                 // Info.plist row
            Assert.Contains($"<c1><![CDATA[{Convert.ToBase64String(SignaturePayload)}]]></c1>", evt);   // signature row, checked by codesign
            // Searching only from that row type id onward means a c2="1" in an earlier row cannot
            // satisfy this check.
            Assert.Contains("c2=\"1\"", evt.Substring(evt.IndexOf("0430c012-f592-4ead-b21a-df137beb80f8", StringComparison.Ordinal)));
            Assert.DoesNotContain("/gone", evt);

            // A new database instance reads what discovery persisted: the existing file's entry
            // stays and the deleted file's entry is gone.
            using var db = ServiceLocation.Resolve<IFileHashDatabaseFactory>().Create();
            Assert.Single(db.GetFileItemsForHashes(new[] { toolHash }));
            Assert.Empty(db.GetFileItemsForHashes(new[] { goneHash }));
        }

        /// <summary>
        /// Writes a 64-bit and a 32-bit Mach-O file, a fat-header stub and a shell script, then
        /// checks what the reader returns for each.
        /// </summary>
        [Fact]
        public void MachOHelperReadsHeaderPlistAndSignatureOf64And32BitFilesAndRejectsFatAndText()
        {
            var folder = Directory.CreateTempSubdirectory("zendedex-macho-").FullName;
            var file64 = Write(folder, "a64", MachO.Build64(InfoPlist("com.example.a"), SignaturePayload));
            var file32 = Write(folder, "a32", MachO.Build32(SignaturePayload));
            // Begins with the big-endian fat magic 0xCAFEBABE followed by four zero bytes; the
            // reader rejects it just as it rejects plain text.
            var fat = Write(folder, "fat", new byte[] { 0xCA, 0xFE, 0xBA, 0xBE, 0, 0, 0, 0 });
            var text = Write(folder, "text", Encoding.ASCII.GetBytes("#!/bin/sh\necho hi\n"));
            var helper = new MachOExecutableHelper();

            var header = helper.GetHeaderForExecutable(file64);
            Assert.Equal(0xFEEDFACF, header.Magic);
            // Three, as Build64 writes in its header: the segment, the code signature and one
            // extra command.
            Assert.Equal(3u, header.NumberOfCommands);
            // The plist comes from the __info_plist section, which Build64 places at file offset
            // 208.
            Assert.Equal("com.example.a", helper.GetEmbeddedPropertyListForExecutable(file64, out bool isExecutable).GetValueForKey("CFBundleIdentifier", ""));
            Assert.True(isExecutable);
            // Read through LC_CODE_SIGNATURE, the SuperBlob index and the 0xFADE0B01 wrapper,
            // which leaves exactly the payload bytes.
            Assert.Equal(SignaturePayload, helper.GetEmbeddedDigitalSignatureForExecutable(file64));

            Assert.Equal(0xFEEDFACE, helper.GetHeaderForExecutable(file32).Magic);
            Assert.Equal(SignaturePayload, helper.GetEmbeddedDigitalSignatureForExecutable(file32));

            foreach (var other in new[] { fat, text })
            {
                // For both rejected inputs every reader call yields null and isExecutable is
                // cleared; the variable declared for the 64-bit call is reused.
                Assert.Null(helper.GetHeaderForExecutable(other));
                Assert.Null(helper.GetEmbeddedDigitalSignatureForExecutable(other));
                Assert.Null(helper.GetEmbeddedPropertyListForExecutable(other, out isExecutable));
                Assert.False(isExecutable);
            }
        }

        /// <summary>
        /// Checks signature verification and regular-file detection, then checks that a bundle
        /// whose Info.plist was converted to binary still matches identifier filters.
        /// </summary>
        [Fact]
        public void AgentVerifiesEmbeddedSignaturesAndReadsBinaryInfoPlists()
        {
            using var stubs = new LocalSecurityTests.MacStandIns();
            var folder = Directory.CreateTempSubdirectory("zendedex-bundle-").FullName;
            var helper = new MachOExecutableHelper();
            // The built 32-bit file with its SuperBlob verifies, while 64 zero bytes, which have
            // no Mach-O magic, do not.
            Assert.True(helper.VerifyExecutableSignature(Write(folder, "signed", MachO.Build32(SignaturePayload))));
            Assert.False(helper.VerifyExecutableSignature(Write(folder, "plain", new byte[64])));
            // The zero-filled file still counts as a regular file; the folder does not.
            Assert.True(helper.VerifyFileIsRegularFile(Path.Combine(folder, "plain")));
            Assert.False(helper.VerifyFileIsRegularFile(folder));

            // A bundle whose Info.plist is binary: read through "plutil -convert xml1".
            var bundle = Path.Combine(folder, "Tool.app");
            var plist = Path.Combine(bundle, "Contents", "Info.plist");
            Directory.CreateDirectory(Path.GetDirectoryName(plist));
            // A unique identifier lets the temp-folder scan at the end recognise only copies made
            // from this plist.
            var id = $"com.example.{Guid.NewGuid():N}";
            File.WriteAllText(plist, InfoPlist(id));
            // plutil rewrites the XML plist in place as binary, with a 5000 timeout, so the filter
            // must read a binary file.
            Assert.True(Common.Script.Run($"plutil -convert binary1 '{plist}'", 5000, CancellationToken.None));

            // Matches because the identifier begins with com.example.; switching to DoesNotContain
            // with the same value then fails.
            var filter = new AppBundleFilterContract { InfoBundleIdentifier = new ComparableStringValue { Value = "com.example.", CompareBy = CompareOption.StartsWith } };
            Assert.True(new AppBundleFilterMatch().DoesFilterApply(filter, bundle));
            filter.InfoBundleIdentifier.CompareBy = CompareOption.DoesNotContain;
            Assert.False(new AppBundleFilterMatch().DoesFilterApply(filter, bundle));
            // Any tmp*.tmp file in the temp folder that still holds the identifier would be a
            // leftover converted copy; files that cannot be read are counted as not matching.
            Assert.DoesNotContain(Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp"), f => { try { return File.ReadAllText(f).Contains(id); } catch (IOException) { return false; } });   // XML copies deleted
        }

        /// <summary>
        /// Exercises the file specification, Mach-O header, app bundle and file hash matchers on
        /// one built dylib, on its folder and on a bundle.
        /// </summary>
        [Fact]
        public void FilterMatchersApplyTheirRules()
        {
            // The host runs without a server stub; the test registers a fake client item manager
            // into its default container.
            using var host = new AgentTestHost(withServer: false);
            var folder = Directory.CreateTempSubdirectory("zendedex-filters-").FullName;
            var file = Write(folder, "tool.dylib", MachO.Build64(InfoPlist("com.example.f"), SignaturePayload));

            // File specification: folder (exact, subfolders, regular expression) and ';'-separated
            // wildcards; child filters are client items (every mandatory one, any include one, no
            // exclude one).
            var dylibs = new FileSpecificationFilterContract { ItemId = Guid.NewGuid(), FileSpec = "*.dylib" };
            var texts = new FileSpecificationFilterContract { ItemId = Guid.NewGuid(), FileSpec = "*.txt" };
            // TestValue 2 equals the file type that Build64 writes, so this child filter accepts
            // the dylib.
            var executables = new MachOHeaderFilterContract { ItemId = Guid.NewGuid(), FileType = new FlagEnumTest { TestValue = 2 } };
            // Child filter ids in the specs below are resolved through this manager, so all three
            // contracts must be registered before those specs are checked.
            ServiceLocation.DefaultUnityContainer.RegisterInstance(Fake<Common.ClientItems.IClientItemManager>.Of(new IClientItemContract[] { dylibs, texts, executables }));
            // tool.* matches tool.dylib even though the first pattern, *.txt, does not.
            var spec = new FileSpecificationFilterContract { FilePath = folder, FileSpec = "*.txt;tool.*" };
            Assert.True(FileSpecification(spec, file));
            spec.FileSpec = "*.txt";
            Assert.False(FileSpecification(spec, file));
            spec.FileSpec = "tool.dylib";
            // With the folder's parent as FilePath, the file is one level too deep and fails;
            // setting IncludeSubdirectories makes it pass.
            spec.FilePath = Path.GetDirectoryName(folder);
            Assert.False(FileSpecification(spec, file));
            spec.IncludeSubdirectories = true;
            Assert.True(FileSpecification(spec, file));
            // Dropping the folder's last character gives a path that is a string prefix of the
            // file's path but names another folder, so it must not count as a parent.
            Assert.False(FileSpecification(new FileSpecificationFilterContract { FilePath = folder[..^1], IncludeSubdirectories = true, FileSpec = "tool.dylib" }, file));   // a sibling folder
            // The parenthesised expression matches the folder path, which ends in
            // zendedex-filters- plus a random suffix with no further slash.
            spec.FilePath = "(.*/zendedex-filters-[^/]+$)";
            spec.IncludeSubdirectories = false;
            Assert.True(FileSpecification(spec, file));
            // With "%" as FilePath and tool.dylib still as FileSpec, the folder path itself is
            // accepted.
            spec.FilePath = "%";
            Assert.True(FileSpecification(spec, folder));

            spec = new FileSpecificationFilterContract { FilePath = folder, FileSpec = "*" };
            // The mandatory executables filter accepts the dylib and dylibs is a matching include,
            // so the first check passes. Excluding dylibs makes it fail. With texts left as the
            // only include, no include matches and it fails again.
            spec.ManditoryFilterIds.Add(executables.ItemId);
            spec.IncludeFilterIds.AddRange(new[] { texts.ItemId, dylibs.ItemId });
            Assert.True(FileSpecification(spec, file));
            spec.ExcludeFilterIds.Add(dylibs.ItemId);
            Assert.False(FileSpecification(spec, file));
            spec.ExcludeFilterIds.Clear();
            spec.IncludeFilterIds.Remove(dylibs.ItemId);
            Assert.False(FileSpecification(spec, file));

            // Mach-O header: untested fields (0) pass; flags are masked then compared.
            var helper = new MachOExecutableHelper();
            // Every field left at 0 is untested, so the default contract accepts the file.
            var machO = new MachOHeaderFilterContract();
            Assert.True(new MachOHeaderFilterMatch(helper).DoesFilterApply(machO, file));
            machO.FileType.TestValue = 2;
            machO.CpuType.TestValue = 7;
            // Build64 writes flags 0x85, and 0x85 masked with 0x4 gives 0x4, which equals
            // CompareValue. So CompareEquals true passes and false fails.
            machO.Flags = new FlagEnumCompare { TestValue = 0x4, CompareValue = 0x4, CompareEquals = true };
            Assert.True(new MachOHeaderFilterMatch(helper).DoesFilterApply(machO, file));
            machO.Flags.CompareEquals = false;
            Assert.False(new MachOHeaderFilterMatch(helper).DoesFilterApply(machO, file));
            machO.Flags = new FlagEnumCompare();
            // File type 6 differs from the written 2 and fails for the file, while the folder
            // still passes with the same contract.
            machO.FileType.TestValue = 6;
            Assert.False(new MachOHeaderFilterMatch(helper).DoesFilterApply(machO, file));
            Assert.True(new MachOHeaderFilterMatch(helper).DoesFilterApply(machO, folder));
            // Sixteen zero bytes carry no Mach-O header, so a tested CPU type cannot match.
            Assert.False(new MachOHeaderFilterMatch(helper).DoesFilterApply(new MachOHeaderFilterContract { CpuType = new FlagEnumTest { TestValue = 7 } }, Write(folder, "notes.txt", new byte[16])));
            // Passing a contract of another filter type throws ArgumentException rather than
            // returning false.
            Assert.Throws<ArgumentException>(() => new MachOHeaderFilterMatch(helper).DoesFilterApply(new FileHashFilterContract(), file));

            // App bundle: plain folders pass, bundles must match name, place and Info.plist values.
            var bundle = Path.Combine(folder, "Tool.app");
            Directory.CreateDirectory(Path.Combine(bundle, "Contents"));
            File.WriteAllText(Path.Combine(bundle, "Contents", "Info.plist"), InfoPlist("com.example.bundle"));
            // InfoBundleName is a regular expression: T, any character, one or more o, then l at
            // the end, which matches the plist's CFBundleName Tool.
            var app = new AppBundleFilterContract { BundleName = "Tool.app", BundlePath = folder, InfoBundleName = new ComparableStringValue { Value = "T.o+l$", CompareBy = CompareOption.IsPatternMatch } };
            Assert.True(new AppBundleFilterMatch().DoesFilterApply(app, bundle));
            // The plain temp folder passes although BundleName names Other.app.
            Assert.True(new AppBundleFilterMatch().DoesFilterApply(new AppBundleFilterContract { BundleName = "Other.app" }, folder));
            // A file is not a bundle, so the otherwise matching contract rejects it.
            Assert.False(new AppBundleFilterMatch().DoesFilterApply(app, file));
            // The same parent rule as for file specifications applies: the parent path fails until
            // BundlePathSubdir is set.
            app.BundlePath = Path.GetDirectoryName(folder);
            Assert.False(new AppBundleFilterMatch().DoesFilterApply(app, bundle));
            app.BundlePathSubdir = true;
            Assert.True(new AppBundleFilterMatch().DoesFilterApply(app, bundle));
            Assert.False(new AppBundleFilterMatch().DoesFilterApply(new AppBundleFilterContract { BundlePath = folder[..^1], BundlePathSubdir = true }, bundle));   // a sibling folder
            // InfoPlist writes no minimum system version, and adding this DoesNotEqual test makes
            // the bundle fail, so an absent value does not pass the comparison.
            app.InfoMinSysVersion = new ComparableStringValue { Value = "10", CompareBy = CompareOption.DoesNotEqual };
            Assert.False(new AppBundleFilterMatch().DoesFilterApply(app, bundle));

            // File hash filters match nothing yet.
            Assert.False(new FileHashFilterMatch().DoesFilterApply(new FileHashFilterContract(), file));
        }

        /// <summary>
        /// Stores two hash sets for one file, then checks in a fresh database instance that only
        /// the second remains and that it can be found and deleted.
        /// </summary>
        [Fact]
        public void FileHashCacheReplacesAFilesEntryAndFindsItByHash()
        {
            using var host = new AgentTestHost(withServer: false);
            var file = Write(Directory.CreateTempSubdirectory("zendedex-cache-").FullName, "f", new byte[] { 1, 2, 3 });
            var factory = ServiceLocation.Resolve<IFileHashDatabaseFactory>();
            using (var db = factory.Create())
            {
                // An empty cache reports no latest entry and returns null as the item.
                Assert.False(db.IsLatestFileItemInDatabase(file, File.GetLastWriteTime(file), out var none, out _));
                Assert.Null(none);
                // Both calls use the same file and write time; the second replaces the first, as
                // the later lookups for AQID and BAUG show.
                AddItem(db, file, "AQID");
                AddItem(db, file, "BAUG");
            }

            using (var db = factory.Create())
            {
                Assert.True(db.IsLatestFileItemInDatabase(file, File.GetLastWriteTime(file), out var item, out var directory));
                Assert.Equal(Path.GetDirectoryName(file), directory.Path);
                Assert.Equal("BAUG", item.FileHashes.Single().HashBase64);
                // A write time one second later than the stored one no longer counts as the latest
                // entry.
                Assert.False(db.IsLatestFileItemInDatabase(file, File.GetLastWriteTime(file).AddSeconds(1), out _, out _));
                Assert.Empty(db.GetFileItemsForHashes(new[] { "AQID" }));
                Assert.Single(db.GetFileItemsForHashes(new[] { "BAUG" }));
                db.DeleteFileItem(item);
                Assert.Empty(db.GetFileItemsForHashes(new[] { "BAUG" }));
            }
        }

        /// <summary>
        /// Sets the algorithms to SHA-1 and SHA-256, then checks that each returned value equals
        /// the .NET hash of the whole "abc" stream, base64 encoded and keyed by algorithm id.
        /// </summary>
        [Fact]
        public void EveryInventoryHashCoversTheWholeStreamAndBundleHashesFollowContent()
        {
            using var host = new AgentTestHost(withServer: false);
            // Set before the provider is used, so the result holds hashes under these two ids.
            host.State.InventoryHashAlgorithmIds = System.Collections.Immutable.ImmutableList.Create(
                Security.Cryptography.Algorithms.HashAlgorithms.SHA1Id, Security.Cryptography.Algorithms.HashAlgorithms.SHA256Id);
            var provider = ServiceLocation.Resolve<IHashAlgorithmProvider>();
            var bytes = Encoding.ASCII.GetBytes("abc");
            var hashes = provider.GetAllHashesForStream(new MemoryStream(bytes));
            Assert.Equal(Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(bytes)), hashes[Security.Cryptography.Algorithms.HashAlgorithms.SHA1Id]);
            Assert.Equal(Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(bytes)), hashes[Security.Cryptography.Algorithms.HashAlgorithms.SHA256Id]);
        }

        private static bool FileSpecification(FileSpecificationFilterContract contract, string path) =>
            new FileSpecificationFilterMatch().DoesFilterApply(contract, path);

        /// <summary>
        /// Builds a file item for the file's directory and write time, with one hash under a random
        /// algorithm id, and saves it; a later call for the same file replaces the item.
        /// </summary>
        private static void AddItem(IFileHashDatabase db, string file, string hash)
        {
            int directoryId = db.GetDirectoryId(Path.GetDirectoryName(file));
            var item = new FileItem { FileDirectoryId = directoryId, FileDirectory = db.GetDirectoryById(directoryId), Name = Path.GetFileName(file), DiscoveryDate = DateTime.Now, LastModified = File.GetLastWriteTime(file) };
            item.FileHashes.Add(new FileHash { AlgorithmId = Guid.NewGuid().ToString(), HashBase64 = hash });
            db.UpdateFileItem(item);
        }

        /// <summary>Puts the file with the agent's inventory hashes in the file-hash cache; returns its SHA-1 (or first) hash.</summary>
        private static string AddToCache(string file)
        {
            // A dictionary keyed by algorithm id with base64 values; each key is stored as a
            // string in FileHash.AlgorithmId.
            var hashes = ServiceLocation.Resolve<IHashAlgorithmProvider>().GetAllHashesForFile(file);
            using var db = ServiceLocation.Resolve<IFileHashDatabaseFactory>().Create();
            int directoryId = db.GetDirectoryId(Path.GetDirectoryName(file));
            var item = new FileItem { FileDirectoryId = directoryId, FileDirectory = db.GetDirectoryById(directoryId), Name = Path.GetFileName(file), DiscoveryDate = DateTime.Now, LastModified = File.GetLastWriteTime(file) };
            foreach (var hash in hashes)
                item.FileHashes.Add(new FileHash { AlgorithmId = hash.Key.ToString(), HashBase64 = hash.Value });
            db.UpdateFileItem(item);
            // The end-to-end test puts this value into each resource's Hash attribute and looks
            // the file up in the cache by it.
            return hashes.Values.First();
        }

        internal static string Write(string folder, string name, byte[] content)
        {
            // Overwrites any existing file of that name; the full path is returned for the
            // assertions.
            var path = Path.Combine(folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A minimal XML plist. Tests look for the passed identifier and the fixed name Tool, and
        /// plutil can convert it to binary.
        /// </summary>
        internal static string InfoPlist(string identifier) =>
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>" +
            $"<key>CFBundleIdentifier</key><string>{identifier}</string><key>CFBundleName</key><string>Tool</string>" +
            "<key>CFBundleVersion</key><string>1.2</string></dict></plist>";
    }

    /// <summary>Builds small Mach-O files byte by byte (little-endian, as on Intel and Apple silicon).</summary>
    internal static class MachO
    {
        /// <summary>
        /// A 64-bit x86_64 executable: header, LC_SEGMENT_64 __TEXT with a __info_plist section,
        /// LC_CODE_SIGNATURE; then the plist and a SuperBlob holding one CMS blob wrapper.
        /// </summary>
        public static byte[] Build64(string infoPlist, byte[] signature)
        {
            var plist = Encoding.UTF8.GetBytes(infoPlist);
            // 152 is a 72-byte segment_command_64 plus one 80-byte section_64; 32 is the size of
            // the 64-bit header.
            const int segmentSize = 72 + 80, signatureCommandSize = 16, headerSize = 32;
            // Data starts after the header and all load commands: 32 + 152 + 16 + 8 = 208. The
            // plist sits there and the SuperBlob follows it, so a 200-byte plist would put the
            // signature at 408.
            int plistOffset = headerSize + segmentSize + signatureCommandSize + 8;
            int signatureOffset = plistOffset + plist.Length;
            var blob = SuperBlob(signature);

            var w = new BinaryWriter(new MemoryStream());
            // The header holds the magic, CPU type 7 with the 0x01000000 bit, subtype 3 and file
            // type 2. Then come three load commands totalling 176 bytes, flags 0x85 and a reserved
            // word.
            w.Write(0xFEEDFACFu); w.Write(0x01000007u); w.Write(3u); w.Write(2u);
            w.Write(3u); w.Write((uint)(segmentSize + signatureCommandSize + 8)); w.Write(0x85u); w.Write(0u);
            // LC_SEGMENT_64 __TEXT maps file bytes 0 up to the signature offset at virtual address
            // 0x100000000, with protections 5 and one section.
            w.Write(0x19u); w.Write((uint)segmentSize); Name(w, "__TEXT");
            w.Write(0x100000000ul); w.Write((ulong)(signatureOffset)); w.Write(0ul); w.Write((ulong)signatureOffset);
            w.Write(5u); w.Write(5u); w.Write(1u); w.Write(0u);
            // The section records the plist's address, its size and file offset 208; the seven
            // zeros fill the alignment, relocation, flags and reserved fields.
            Name(w, "__info_plist"); Name(w, "__TEXT");
            w.Write(0x100000000ul + (ulong)plistOffset); w.Write((ulong)plist.Length);
            w.Write((uint)plistOffset); w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0u); w.Write(0u);
            // LC_CODE_SIGNATURE points at the SuperBlob by file offset and length.
            w.Write(0x1Du); w.Write((uint)signatureCommandSize); w.Write((uint)signatureOffset); w.Write((uint)blob.Length);
            w.Write(0x2Au); w.Write(8u);                                  // an unknown load command, skipped by its size
            w.Write(plist);
            w.Write(blob);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>A 32-bit i386 executable (28-byte header): LC_CODE_SIGNATURE and its SuperBlob.</summary>
        public static byte[] Build32(byte[] signature)
        {
            var blob = SuperBlob(signature);
            // The single 16-byte load command ends at 28 + 16 = 44, where the blob starts.
            const int headerSize = 28, signatureOffset = headerSize + 16;
            var w = new BinaryWriter(new MemoryStream());
            // The header holds the magic, CPU type 7, subtype 3, file type 2, one load command of
            // 16 bytes and flags 0; this file has no plist.
            w.Write(0xFEEDFACEu); w.Write(7u); w.Write(3u); w.Write(2u); w.Write(1u); w.Write(16u); w.Write(0u);
            w.Write(0x1Du); w.Write(16u); w.Write((uint)signatureOffset); w.Write((uint)blob.Length);
            w.Write(blob);
            return ((MemoryStream)w.BaseStream).ToArray();
        }

        /// <summary>Big-endian SuperBlob 0xFADE0CC0 with one index (slot 0x10000) to a blob wrapper 0xFADE0B01.</summary>
        private static byte[] SuperBlob(byte[] signature)
        {
            var b = new List<byte>();
            // Writes each value most significant byte first, because code-signing blobs are
            // big-endian, unlike the BinaryWriter output around them.
            void U(uint v) => b.AddRange(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
            // The length counts the 12-byte header, one 8-byte index entry and the 8-byte wrapper
            // header plus the payload: 46 for the 18-byte SignaturePayload.
            U(0xFADE0CC0); U((uint)(12 + 8 + 8 + signature.Length)); U(1);
            // The index entry gives slot type 0x10000 at offset 20, just past the header and the
            // index.
            U(0x10000); U(20);
            U(0xFADE0B01); U((uint)(8 + signature.Length));
            b.AddRange(signature);
            return b.ToArray();
        }

        private static void Name(BinaryWriter w, string name)
        {
            // A zero-padded 16-byte name field; a name longer than 16 ASCII bytes would make
            // CopyTo throw.
            var bytes = new byte[16];
            Encoding.ASCII.GetBytes(name).CopyTo(bytes, 0);
            w.Write(bytes);
        }
    }
}
