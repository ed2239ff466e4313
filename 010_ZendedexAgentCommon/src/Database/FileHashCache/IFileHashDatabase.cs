using System;
using System.Collections.Generic;

namespace Zendedex.Agent.Common.Database.FileHashCache
{
    /// <summary>
    /// The local cache of file hashes: directories, the files in them with their last write time,
    /// and one hash per algorithm. Writes are saved at once.
    /// </summary>
    public interface IFileHashDatabase : IDisposable
    {
        /// <summary>The items having any of the Base64 hashes.</summary>
        IEnumerable<FileItem> GetFileItemsForHashes(IEnumerable<string> hashes);

        FileDirectory GetDirectoryById(int id);

        /// <summary>The id of the directory with the path, added when it is not stored yet.</summary>
        int GetDirectoryId(string path);

        /// <summary>
        /// True when the file is stored with the given last write time; fileItem is then the stored
        /// item, else null. fileDirectory is the stored directory of the file, or null.
        /// </summary>
        bool IsLatestFileItemInDatabase(string filePath, DateTime lastWriteTime, out FileItem fileItem, out FileDirectory fileDirectory);

        /// <summary>Stores the item; a new item replaces the stored one of the same directory and name.</summary>
        void UpdateFileItem(FileItem fileItem);

        void DeleteFileItem(FileItem fileItem);
    }
}
