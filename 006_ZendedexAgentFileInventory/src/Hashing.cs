/*
 * Fills a FileItem with hashes and a last-modified time. An app bundle is hashed as a whole and
 * dated by the newest write time inside it; any other path uses the file's own hashes and write
 * time. Existing hashes are cleared first, so if hashing throws, the item is left with no hashes
 * and its previous LastModified.
 */
using System.IO;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.Common.Security.Cryptography;

namespace Zendedex.Agent.FileInventory
{
    namespace Utility
    {

        public static class Hashing
        {
            public static void GenerateHashes(string path, bool isAppBundle, FileItem fileItem, IHashAlgorithmProvider hashProvider)
            {
                fileItem.FileHashes.Clear();
                var hashes = isAppBundle
                    ? ApplicationBundle.Hash(path, hashProvider)
                    : hashProvider.GetAllHashesForFile(path);
                foreach (var hash in hashes)
                {
                    fileItem.FileHashes.Add(new FileHash { AlgorithmId = hash.Key.ToString(), HashBase64 = hash.Value });
                }

                fileItem.LastModified = isAppBundle
                    ? ApplicationBundle.GetLastWriteTime(path)
                    : File.GetLastWriteTime(path);
            }
        }
    }
}
