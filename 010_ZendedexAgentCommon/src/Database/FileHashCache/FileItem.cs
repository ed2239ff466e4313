/*
 * File entry in the hash cache. It holds a name, discovery and modification times, its parent
 * directory by both id and reference, and any number of FileHash rows.
 */
using System.Collections.Generic;

namespace Zendedex.Agent.Common.Database.FileHashCache
{
    public class FileItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public System.DateTime DiscoveryDate { get; set; }
        public System.DateTime LastModified { get; set; }

        public int FileDirectoryId { get; set; }
        public FileDirectory FileDirectory { get; set; }

        public IList<FileHash> FileHashes { get; } = new List<FileHash>();
    }
}
