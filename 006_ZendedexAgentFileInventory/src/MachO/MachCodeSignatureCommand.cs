/*
 * Reads the two values that follow a code signature load command's type and size: where the
 * signature data starts in the file and how many bytes it spans; null if either read fails.
 */
using System.IO;
using Zendedex.Agent.FileInventory.Utility;

namespace Zendedex.Agent.FileInventory.MachO
{
    internal class MachCodeSignatureCommand
    {
        #region Properties

        public uint FileOffset { get; private set; }

        public uint DataSize { get; private set; }

        #endregion Properties

        #region Static methods

        public static MachCodeSignatureCommand GetCodeSignatureCommandFromFileStream(
            FileStream fs, bool bitsReversed)
        {
            // Exceptions from these reads are not caught here; they reach the caller.
            if (!fs.TryGetNextUInt(bitsReversed, out var fileOffset)) return null;
            if (!fs.TryGetNextUInt(bitsReversed, out var dataSize)) return null;

            return new MachCodeSignatureCommand
            {
                FileOffset = fileOffset,
                DataSize = dataSize
            };
        }

        #endregion Static methods
    }
}
