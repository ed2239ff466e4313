using System.IO;
using Zendedex.Agent.FileInventory.Utility;

namespace Zendedex.Agent.FileInventory.MachO
{
    /// <summary>
    /// Represents a Mach O Super Blob.
    /// </summary>
    internal sealed class MachSuperBlob
    {
        /// <summary>
        /// Each blob index consists of a 32-bit type and a 32-bit offset.
        /// </summary>
        private const uint BlobIndexSize = 8;

        /// <summary>
        /// Blob magic value.
        /// </summary>
        public uint Magic { get; set; }

        /// <summary>
        /// Blob length.
        /// </summary>
        public uint SuperBlobLength { get; set; }

        /// <summary>
        /// Number of blobs.
        /// </summary>
        public uint BlobIndexCount { get; set; }

        /// <summary>
        /// Super blob indices.
        /// </summary>
        public MachBlobIndex[] BlobIndices { get; private set; }

        /// <summary>
        /// Deserialize the super blob from a file stream.
        /// </summary>
        /// <param name="fs">Stream containing the Mach O Super Blob.</param>
        /// <param name="reverseBits">Does the integer need to be reversed before assigning it?</param>
        /// <returns>The deserialized super blob, or null if it can't be deserialized.</returns>
        public static MachSuperBlob DeserializeFromStream(FileStream fs, bool reverseBits)
        {
            // No exception handling here, so stream errors reach the caller; short reads alone
            // give null.
            uint magic;
            if (!fs.TryGetNextUInt(reverseBits, out magic))
            {
                return null;
            }

            uint superBlobLength;
            if (!fs.TryGetNextUInt(reverseBits, out superBlobLength))
            {
                return null;
            }

            uint blobCount;
            if (!fs.TryGetNextUInt(reverseBits, out blobCount))
            {
                return null;
            }

            // Checks that the count fits in the rest of the file before allocating, so a corrupt
            // count cannot force a huge array. For example 1000 indices need 8000 bytes.
            long remaining = fs.Length - fs.Position;
            // The multiplication is done in ulong so a large count cannot overflow before the
            // comparison.
            if (remaining < 0 || (ulong)blobCount * BlobIndexSize > (ulong)remaining)
            {
                return null;
            }

            MachBlobIndex[] indices = new MachBlobIndex[blobCount];

            // Each index is a type word then an offset word, 8 bytes in all, matching
            // BlobIndexSize.
            for (int i = 0; i < blobCount; ++i)
            {
                uint blobType;
                if (!fs.TryGetNextUInt(reverseBits, out blobType))
                {
                    return null;
                }

                uint blobOffset;
                if (!fs.TryGetNextUInt(reverseBits, out blobOffset))
                {
                    return null;
                }

                indices[i] = new MachBlobIndex()
                {
                    BlobType = blobType,
                    BlobOffset = blobOffset,
                };
            }

            return new MachSuperBlob()
            {
                Magic = magic,
                SuperBlobLength = superBlobLength,
                BlobIndexCount = blobCount,
                BlobIndices = indices,
            };
        }
    }
}
