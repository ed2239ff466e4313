using System.Collections.Generic;
using Zendedex.Agent.Common.Database.FileHashCache;

namespace Zendedex.Agent.ApplicationControl.Events
{
    /// <summary>
    /// Data class to capture an ApplicationControl event from the driver, including
    /// the bundle info.
    /// </summary>
    public class FileEvent
    {
        /// <summary>
        /// The path to the file to cache.
        /// </summary>
        public string FilePath;

        /// <summary>
        /// A set of hashes for the file.
        /// </summary>
        public IEnumerable<FileHash> FileHashes;

        /// <summary>
        /// An indication whether the file points to a macOS application bundle
        /// </summary>
        public bool IsAppBundle;
    }
}
