/*
 * Stores a file hash tied to one parent AcAction, which the context links by AcActionId with
 * cascade delete. It also turns stored hash rows of either parent kind into plain FileHash values.
 */
namespace Zendedex.Agent.ApplicationControl.Database.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Zendedex.Agent.Common.Database.FileHashCache;

    /// <summary>
    /// Persisted FileHash for an AcAction.
    /// </summary>
    public class AcActionFileHash : AcFileHash
    {
        /// <summary>
        /// Parent AcAction id
        /// </summary>
        public int AcActionId { get; set; }
        /// <summary>
        /// Reference back to the parent Action.
        /// </summary>
        public virtual AcAction AcActionItem { get; set; }
    }

    /// <summary>
    /// The two overloads have the same body and differ only in the element type of the collection.
    /// </summary>
    public static class AcFileHashExtension
    {
        public static IEnumerable<FileHash> GetFileHashes(this ICollection<AcActionFileHash> fileHashes)
        {
            // A null collection, such as an unloaded navigation, returns null rather than an empty
            // sequence, so callers must check before enumerating.
            if (fileHashes == null)
            {
                return null;
            }
            // The projection is lazy, builds new FileHash objects on each enumeration and copies
            // only AlgorithmId and HashBase64, dropping Id and the parent link.
            return fileHashes.Select(h => new FileHash { AlgorithmId = h.AlgorithmId, HashBase64 = h.HashBase64 });
        }

        public static IEnumerable<FileHash> GetFileHashes(this ICollection<AcJustificationFileHash> fileHashes)
        {
            if (fileHashes == null)
            {
                return null;
            }
            return fileHashes.Select(h => new FileHash { AlgorithmId = h.AlgorithmId, HashBase64 = h.HashBase64 });
        }
    }
}
