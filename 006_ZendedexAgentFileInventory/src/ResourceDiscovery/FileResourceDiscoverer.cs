/*
 * Turns one discoverer XML element into an inventory event string. For each child resource element
 * it pulls the hashes, asks the file hash database for matching files, and handles each match in
 * turn. Records whose file or bundle no longer exists are deleted. Records older than the file on
 * disk are rehashed and saved but not reported this time. The rest get a resource entry filled by
 * every inventor, falling back to a raw file header when none succeeds. Failures inside one
 * resource are logged and skipped, so the remaining resources are still processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Agent.FileInventory.Events;
using ContractsConstants = Elderen.Data.Contracts.Agent.Constants;

namespace Zendedex.Agent.FileInventory.ResourceDiscovery
{
    public sealed class FileResourceDiscoverer : IResourceDiscoverer
    {
        #region Fields

        private readonly IFileHashDatabase _fileHashDatabase;
        private readonly IHashAlgorithmProvider _hashAlgorithmProvider;
        /// <summary>
        /// Inventors run in list order against the same resource entry.
        /// </summary>
        private readonly IList<IInventor> _inventors;

        #endregion Fields

        #region Constructors

        public FileResourceDiscoverer(IFileHashDatabase fileHashDatabase, IHashAlgorithmProvider hashAlgorithmProvider)
            : this(fileHashDatabase, hashAlgorithmProvider, null)
        {
        }

        public FileResourceDiscoverer(IFileHashDatabase fileHashDatabase, IHashAlgorithmProvider hashAlgorithmProvider,
            IList<IInventor> inventors)
        {
            if (fileHashDatabase == null) throw new ArgumentNullException(nameof(fileHashDatabase));
            if (hashAlgorithmProvider == null) throw new ArgumentNullException(nameof(hashAlgorithmProvider));

            _fileHashDatabase = fileHashDatabase;
            _hashAlgorithmProvider = hashAlgorithmProvider;
            // A null list means all registered inventors are resolved once here; an empty result
            // only logs a warning, after which every file falls back to the raw header.
            _inventors = inventors ?? Elderen.ServiceLocation.ResolveAll<IInventor>().ToList();

            if (_inventors.Count == 0) Logger.Warning("No inventors have been registered.");
        }

        #endregion Constructors

        #region IResourceDiscoverer implementation

        public string BuildDiscoveryXml(XElement discovererXml)
        {
            Logger.Verbose($"FileResourceDiscoverer.BuildDiscoveryXml begin: {discovererXml}");

            // Without a guid attribute the method returns null instead of an event with no
            // resources.
            var discovererGuidAttr = discovererXml.Attribute("guid");
            if (discovererGuidAttr == null)
            {
                Logger.Warning($"Unable to get id of discoverer xml: {discovererXml}");
                return null;
            }

            var discovererGuid = discovererGuidAttr.Value;
            var inventoryEvent = new InventoryEvent();
            var paramsElement = inventoryEvent.Params;
            // The discoverer's guid is copied into the event's params so the output names the
            // discoverer it answers.
            paramsElement.SetAttributeValue("resourceDiscovererGuid", discovererGuid);

            foreach (var resourceXml in discovererXml.Elements("resource"))
            {
                // The try is per resource, so one malformed resource or database failure only
                // skips that resource.
                try
                {
                    Guid resourceId;
                    Guid resourceTypeKeyId;
                    IList<string> resourceHashes;

                    if (!TryExtractInfoFromResourceElement(resourceXml, out resourceId, out resourceTypeKeyId,
                        out resourceHashes))
                    {
                        Logger.Info($"Unable to parse required information from xml: {resourceXml}");
                        continue;
                    }

                    var fileItems = _fileHashDatabase.GetFileItemsForHashes(resourceHashes);

                    // Null and empty lookups are both skipped with an Info log.
                    if (fileItems == null || fileItems.Count() == 0)
                    {
                        Logger.Info($"No files found to match hash {resourceXml}.");
                        continue;
                    }

                    foreach (var fileItem in fileItems)
                    {
                        // The stored directory path joined with the file name gives the path
                        // checked on disk; app bundles are directories and are checked with
                        // Directory.Exists.
                        var fileDirectory = _fileHashDatabase.GetDirectoryById(fileItem.FileDirectoryId);
                        var fullFilePath = Path.Combine(fileDirectory.Path, fileItem.Name);
                        var isAppBundle = Utility.ApplicationBundle.IsDirectoryApplicationBundle(fullFilePath);

                        var fileInUse = (isAppBundle) ? Directory.Exists(fullFilePath) : File.Exists(fullFilePath);
                        if (!fileInUse)
                        {
                            // A vanished path removes its record from the database and adds
                            // nothing to the event.
                            _fileHashDatabase.DeleteFileItem(fileItem);
                            continue;
                        }
                        
                        // Check if need to update hash
                        var lastMod = (isAppBundle) ? Utility.ApplicationBundle.GetLastWriteTime(fullFilePath) : File.GetLastWriteTime(fullFilePath);
                        // Example: a record saved at 10:00 for a file now written at 10:05 is
                        // rehashed and updated, then skipped, so this call reports nothing for
                        // that file.
                        if (fileItem.LastModified < lastMod)
                        {
                            Logger.Info($"File {fileItem.Name} is out of date, re-calculating hashes for resource discovery");
                            Utility.Hashing.GenerateHashes(fullFilePath, isAppBundle, fileItem, _hashAlgorithmProvider);
                            _fileHashDatabase.UpdateFileItem(fileItem);
                            continue;
                        }

                        // The resource entry is added to the event before any inventor runs, so it
                        // stays in the output even when every inventor fails.
                        var resourceInventory = (isAppBundle)
                            ? inventoryEvent.AddApplicationBundleResource(fileItem, fullFilePath)
                            : inventoryEvent.AddFileResource(fileItem, fullFilePath);

                        // The raw header is the fallback only when no inventor returned true.
                        if (!InventoryResource(fullFilePath, resourceInventory))
                        {
                            resourceInventory.AddRawFileHeader(fullFilePath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, $"Exception attempting to parse resource: {resourceXml}");
                    continue;
                }
            }

            // Disabled formatting gives the XML on one line, without added indentation.
            return inventoryEvent.Element.ToString(SaveOptions.DisableFormatting);
        }

        #endregion IResourceDiscoverer implementation

        #region Private methods

        /// <summary>
        /// Attempts to extract the resource information from its XML representation.
        /// </summary>
        /// <param name="resourceXml">The resource XML.</param>
        /// <param name="resourceId">The resource identifier.</param>
        /// <param name="resourceTypeKeyId">The xml type of the resource to use for the Discovery Service's TrySetResourceData web method.</param>
        /// <param name="resourceHashes">The resource hashes.</param>
        /// <returns><c>true</c> if succeeded in parsing out the required information from <see cref="resourceXml" />; <c>false</c> otherwise.</returns>
        private static bool TryExtractInfoFromResourceElement(XElement resourceXml, out Guid resourceId, out Guid resourceTypeKeyId, out IList<string> resourceHashes)
        {
            // Every out value gets a default first, so each early return leaves them assigned.
            resourceId = Guid.Empty;
            resourceTypeKeyId = Guid.Empty;
            resourceHashes = new List<string>();

            try
            {
                var resourceIdAttr = resourceXml.Attribute("guid");
                if (resourceIdAttr == null)
                {
                    Logger.Verbose("Unable to retrieve resource's 'guid' attribute.");
                    return false;
                }

                // A missing or malformed guid fails the whole resource, even if hashes are
                // present.
                if (!Guid.TryParse(resourceIdAttr.Value, out resourceId))
                {
                    Logger.Verbose("The resource's 'guid' attribute isn't in a valid format.");
                    return false;
                }

                // Two layouts are accepted. When any resourceTypeKeys element exists, every nested
                // resourceTypeKey with a non-blank Hash attribute adds its value, and the method
                // returns true even if no hash was found. For keys with Hash "a" and "", the list
                // is just "a".
                var resourceTypeKeys = resourceXml.Descendants("resourceTypeKeys");
                if (resourceTypeKeys != null && resourceTypeKeys.Count() > 0)
                {
                    foreach (var rsrcTypeKey in resourceTypeKeys.Descendants("resourceTypeKey"))
                    {
                        var hashAttribute = rsrcTypeKey.Attribute("Hash");

                        if (hashAttribute != null)
                        {
                            var hashValue = hashAttribute.Value;
                            if (!string.IsNullOrWhiteSpace(hashValue))
                                resourceHashes.Add(hashValue);
                        }
                    }
                    return true;
                }

                // Otherwise the method uses the first resourceTypeKey whose guid matches the hash
                // key type, ignoring case, and whose AlgorithmId or AlgorithmGuid attribute equals
                // the fixed algorithm GUID; any other key is ignored.
                var resourceTypeElement = resourceXml
                .Descendants("resourceTypeKey")
                .FirstOrDefault(d =>
                {
                    if (d.Attribute("guid") != null)
                    {
                        if (d.Attribute("guid").Value.Equals(ContractsConstants.ResourceTypeKeys.Hash.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            return d.Attributes().Any(a =>
                                (a.Name == "AlgorithmId" || a.Name == "AlgorithmGuid") &&
                                a.Value.Equals("3bc0e8a0-caa1-40e0-b705-c8d990c0babf",
                                    StringComparison.OrdinalIgnoreCase));
                        }
                    }

                    return false;
                });

                if (resourceTypeElement == null)
                {
                    Logger.Verbose("'resource' element is missing child 'resourceTypeKey' element of type 'Hash' and Algorithm 'SHA1'.");
                    return false;
                }

                // This path yields exactly one hash and fails if the chosen key's Hash attribute
                // is missing or blank; XML names are case-sensitive, so a lowercase hash attribute
                // does not count.
                var resourceHashAttr = resourceTypeElement.Attribute("Hash");
                if (resourceHashAttr == null)
                {
                    Logger.Verbose("Resource type key is missing 'hash' attribute.");
                    return false;
                }

                var resourceHash = resourceHashAttr.Value;
                if (string.IsNullOrWhiteSpace(resourceHash))
                {
                    Logger.Verbose("The resource type key's 'hash' attribute is empty.");
                    return false;
                }

                resourceHashes.Add(resourceHash);
            }
            catch (Exception ex)
            {
                // Any exception while reading the element is logged and treated as a parse
                // failure.
                Logger.Exception(ex, "Error parsing resource xml element.");
                return false;
            }

            return true;
        }

        private bool InventoryResource(string fullFilePath, ResourceInventory resource)
        {
            var inventoryComplete = false;

            // With no inventors the result is false, so the caller adds the raw header.
            if (!_inventors.Any()) return false;

            foreach (var inventor in _inventors)
            {
                Logger.Verbose($"Running '{inventor.GetType().FullName}' inventor for file '{fullFilePath}'...");
                // The non-short-circuit |= runs every inventor even after one succeeds; the result
                // is true if at least one returned true, so false, true, false gives true.
                inventoryComplete |= inventor.InventoryFile(fullFilePath, resource);
            }

            return inventoryComplete;
        }

        #endregion Private methods
    }
}
