/*
 * Turns stored application control actions and justifications into rows of an inventory event, and
 * makes sure each file they name has an entry in the file hash database. ProcessActions and
 * ProcessJustifications follow one pattern. First they pass every item to
 * EnsureFileHashExistsInFileHashDatabase. Then, for each item, they resolve a file resource and a
 * user resource on the event and write one row into a data class the caller passes by ref.
 * ProcessFiles does only the hash database step. An item that cannot be resolved is logged and
 * skipped, and the rest of the batch still runs.
 */
using Elderen.Data.Contracts.Agent.Constants;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Security.Cryptography;

namespace Zendedex.Agent.ApplicationControl.Events
{
    public class EventProcessor
    {

        /// <summary>
        /// Returns true once at least one row is written, and false if every action was skipped or
        /// the whole pass threw. The hash database step runs over all actions before any row is
        /// added, so actions is enumerated twice.
        /// </summary>
        public static bool ProcessActions(IEnumerable<Database.Model.AcAction> actions, ref InventoryEvent evt, ref ResourceDataClass evtAction)
        {
            var ret = false;
            try
            {
                // The hashes stored with each action are passed along, so the database step uses
                // them instead of hashing from disk. A null or empty list makes that step hash the
                // file itself.
                EnsureFileHashExistsInFileHashDatabase(actions.Select(action => new FileEvent { FileHashes = Database.Model.AcFileHashExtension.GetFileHashes(action.FileHashes), FilePath = action.FilePath }));
                foreach (var action in actions)
                {
                    // Fetched on the first action and written back through ref, so repeated calls
                    // with the same variable add to one data class. An empty action list leaves it
                    // null.
                    if (evtAction == null)
                        evtAction = evt.ThisResource.ResourceData.DataClasses[DataClasses.ApplicationControlAction];
                    int fileRef, userRef;
                    fileRef = userRef = 0;
                    var filePath = action.FilePath;
                    var sid = action.UserSid;
                    var commandLine = action.CommandLine;
                    try
                    {
                        var fileName = Path.GetFileName(filePath);
                        // Without a file resource the row would have no file reference, so the
                        // action is skipped.
                        var fileResource = FileInventory.Events.InventoryEventExtensions.AddFileResourceByPath(evt, filePath, fileName, Database.Model.AcFileHashExtension.GetFileHashes(action.FileHashes), ResourceTypes.File);
                        if (fileResource != null)
                        {
                            fileRef = fileResource.ResourceRef;
                        }
                        else
                        {
                            Elderen.Diagnostics.Logger.Warning("Failed to get event FileResource for file " + filePath + " processing ACS events");
                            continue;
                        }
                        // Passing ResourceTypes.User gives GetResolvedSidResource a fallback: an
                        // unresolvable SID still gets a global account resource of that type
                        // instead of an exception. A null result just leaves the user reference
                        // off the row.
                        var userResource = evt.GetResolvedSidResource(sid, ResourceTypes.User, true);
                        if (userResource != null)
                            userRef = userResource.ResourceRef;
                    }
                    catch (Exception ex)
                    {
                        // A failure here skips only this action.
                        Elderen.Diagnostics.Logger.Exception(ex, "Failed to get event Resource references for file " + filePath + " processing ACS events");
                        continue;
                    }
                    // Row layout: c1 policy id, c2 file reference, c3 applied time, c4 user
                    // reference when known. It also has c5 file path and c8 command line, both as
                    // CDATA and each only when non-empty.
                    var row = evtAction.AddRow();
                    row.AddResourceRef("c2", fileRef);
                    if (userRef != 0)
                        row.AddResourceRef("c4", userRef);
                    // The stored time is UTC but is read back with no Kind; marked Utc, the
                    // round-trip "o" string gets a +00:00 offset.
                    var appliedDate = new DateTimeOffset(DateTime.SpecifyKind(action.ActionsAppliedUTC, DateTimeKind.Utc));
                    row.Element.SetAttributeValue("c1", action.PolicyIdStr);
                    row.Element.SetAttributeValue("c3", appliedDate.ToString("o"));
                    if (!string.IsNullOrEmpty(filePath))
                        row.Element.Add(new XElement("c5", new XCData(filePath)));
                    if (!string.IsNullOrEmpty(commandLine))
                        row.Element.Add(new XElement("c8", new XCData(commandLine)));
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Elderen.Diagnostics.Logger.Exception(ex, "Failed to generate event for action events.");
            }
            return ret;
        }
        /// <summary>
        /// Mirrors ProcessActions for justification records, with a different column layout and an
        /// extra text column for the stated reason. Returns true once any row is written.
        /// </summary>
        public static bool ProcessJustifications(IEnumerable<Database.Model.AcJustification> justifications, ref InventoryEvent evt, ref ResourceDataClass evtJustify)
        {
            var ret = false;
            try
            {
                EnsureFileHashExistsInFileHashDatabase(justifications.Select(justification => new FileEvent { FileHashes = Database.Model.AcFileHashExtension.GetFileHashes(justification.FileHashes), FilePath = justification.FilePath }));
                foreach (var justification in justifications)
                {
                    if (evtJustify == null)
                        evtJustify = evt.ThisResource.ResourceData.DataClasses[DataClasses.ApplicationJustifyAction];
                    int fileRef, userRef;
                    fileRef = userRef = 0;
                    var filePath = justification.FilePath;
                    var sid = justification.UserSid;
                    var commandLine = justification.CommandLine;
                    try
                    {
                        var fileName = Path.GetFileName(filePath);
                        var fileResource = FileInventory.Events.InventoryEventExtensions.AddFileResourceByPath(evt, filePath, fileName, Database.Model.AcFileHashExtension.GetFileHashes(justification.FileHashes), ResourceTypes.File);
                        if (fileResource != null)
                        {
                            fileRef = fileResource.ResourceRef;
                        }
                        else
                        {
                            Elderen.Diagnostics.Logger.Warning("Failed to get event FileResource for file " + filePath + " processing ACS justification");
                            continue;
                        }
                        // No fallback resource type is passed here. If SID resolution yields
                        // nothing, GetResolvedSidResource throws InvalidOperationException, and
                        // the catch below skips this justification.
                        var userResource = evt.GetResolvedSidResource(sid, true);
                        if (userResource != null)
                            userRef = userResource.ResourceRef;
                    }
                    catch (Exception ex)
                    {
                        Elderen.Diagnostics.Logger.Exception(ex, "Failed to get event Resource references for file " + filePath + " processing ACS justification");
                        continue;
                    }
                    // Row layout: c1 policy id, c2 file reference, c3 user reference when known,
                    // c4 applied time. Then come CDATA elements c5 reason, c6 file path and c9
                    // command line, each only when non-empty.
                    var row = evtJustify.AddRow();
                    row.AddResourceRef("c2", fileRef);
                    if (userRef != 0)
                        row.AddResourceRef("c3", userRef);
                    var appliedDate = new DateTimeOffset(DateTime.SpecifyKind(justification.ActionsAppliedUTC, DateTimeKind.Utc));
                    var reason = justification.Justification;
                    row.Element.SetAttributeValue("c1", justification.PolicyIdStr);
                    row.Element.SetAttributeValue("c4", appliedDate.ToString("o"));
                    if (!string.IsNullOrEmpty(reason))
                        row.Element.Add(new XElement("c5", new XCData(reason)));
                    if (!string.IsNullOrEmpty(filePath))
                        row.Element.Add(new XElement("c6", new XCData(filePath)));
                    if (!string.IsNullOrEmpty(commandLine))
                        row.Element.Add(new XElement("c9", new XCData(commandLine)));
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                Elderen.Diagnostics.Logger.Exception(ex, "Failed to generate event for justification events.");
            }
            return ret;
        }

        /// <summary>
        /// No hashes are supplied, so each existing file or bundle is hashed from disk, and Bundle
        /// equal to 1 marks a bundle directory. Single-file failures are caught inside the database
        /// step, so false comes only when that step itself throws, such as while resolving
        /// services.
        /// </summary>
        public static bool ProcessFiles(IEnumerable<Database.Model.AcFile> files)
        {
            try
            {
                EnsureFileHashExistsInFileHashDatabase(files.Select(file => new FileEvent { FilePath = file.FilePath, IsAppBundle = file.Bundle == 1 }));
                return true;
            }
            catch (Exception ex)
            {
                Elderen.Diagnostics.Logger.Exception(ex, "Failed to generate event forprocessing files.");
            }
            return false;
        }

        /// <summary>
        /// One database instance, disposed at the end, serves the whole batch. Each existing path
        /// is stored under its parent directory's id with its last write time and a local discovery
        /// time of now. It gets either the supplied hashes or generated ones before UpdateFileItem
        /// writes it.
        /// </summary>
        public static void EnsureFileHashExistsInFileHashDatabase(IEnumerable<FileEvent> events)
        {
            var databaseFactory = Elderen.ServiceLocation.Resolve<IFileHashDatabaseFactory>();
            var hashAlgorithmProvider = Elderen.ServiceLocation.Resolve<IHashAlgorithmProvider>();
            using (var database = databaseFactory.Create())
            {
                foreach (var fileEvent in events)
                {
                    try
                    {
                        DateTime lastModified;
                        // Bundles are directories, so their existence and modification time come
                        // from directory-aware calls. Plain files use File.Exists and the local
                        // last write time. Missing paths are skipped with a warning.
                        if (fileEvent.IsAppBundle)
                        {
                            if (!Directory.Exists(fileEvent.FilePath))
                            {
                                Elderen.Diagnostics.Logger.Warning("App bundle " + fileEvent.FilePath + " does not exist, won't add acs file to file hash db");
                                continue;
                            }
                            lastModified = FileInventory.Utility.ApplicationBundle.GetLastWriteTime(fileEvent.FilePath);
                        }
                        else
                        {
                            if (!File.Exists(fileEvent.FilePath))
                            {
                                Elderen.Diagnostics.Logger.Warning("File " + fileEvent.FilePath + " does not exist, won't add acs file to file hash db");
                                continue;
                            }
                            lastModified = File.GetLastWriteTime(fileEvent.FilePath);
                        }
                        var directoryId = database.GetDirectoryId(Path.GetDirectoryName(fileEvent.FilePath));
                        var directory = database.GetDirectoryById(directoryId);
                        var fileItem = new FileItem { FileDirectory = directory, FileDirectoryId = directoryId, DiscoveryDate = DateTime.Now, Name = Path.GetFileName(fileEvent.FilePath), LastModified = lastModified };
                        var fileHashes = fileEvent.FileHashes;
                        // A null or empty hash list falls through to GenerateHashes, which fills
                        // fileItem from the file or bundle using the resolved algorithm provider.
                        if (fileHashes != null && fileHashes.Count() > 0)
                        {
                            foreach (var fileHash in fileEvent.FileHashes)
                                fileItem.FileHashes.Add(new FileHash { AlgorithmId = fileHash.AlgorithmId, HashBase64 = fileHash.HashBase64 });
                        }
                        else
                        {
                            FileInventory.Utility.Hashing.GenerateHashes(fileEvent.FilePath, fileEvent.IsAppBundle, fileItem, hashAlgorithmProvider);
                        }
                        database.UpdateFileItem(fileItem);
                    }
                    catch (Exception ex)
                    {
                        Elderen.Diagnostics.Logger.Exception(ex, "Failed to add file event for path " + fileEvent.FilePath);
                    }
                }
            }
        }
    }
}
