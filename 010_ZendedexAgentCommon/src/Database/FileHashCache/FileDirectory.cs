/*
 * Directory entry in the file hash cache: a path, a last-modified time and the files listed under
 * it.
 */
using System.Collections.Generic;

namespace Zendedex.Agent.Common.Database.FileHashCache
{
    public class FileDirectory
    {
        public int Id { get; set; }
        public string Path { get; set; }

        public System.DateTime LastModified { get; set; }

        public IList<FileItem> FileItems { get; } = new List<FileItem>();
    }
}
