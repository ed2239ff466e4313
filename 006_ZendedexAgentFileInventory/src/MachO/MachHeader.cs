/*
 * Parses a Mach-O file header from a path or from a stream's current position. The first value is
 * read without byte swapping and compared with four magic constants, which decide both the byte
 * order for every later read and whether the extra 64-bit field is present. A short read or an
 * unknown magic gives null, and so does any exception, which is logged. On success the stream is
 * left just past the header, where the load commands begin, and MachOExecutableHelper reads them
 * from there.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Elderen.Diagnostics;
using Zendedex.Agent.FileInventory.Utility;

namespace Zendedex.Agent.FileInventory.MachO
{
    public class MachHeader
    {
        /// <summary>
        /// Each Cigam constant is its Magic constant with the four bytes reversed, so reading
        /// 0xCEFAEDFE means the file's byte order is the opposite of the one the reads assume.
        /// </summary>
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private const uint HeaderMagic32Bit = 0xFEEDFACE;

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private const uint HeaderCigam32Bit = 0xCEFAEDFE;

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private const uint HeaderMagic64Bit = 0xFEEDFACF;

        [SuppressMessage("ReSharper", "InconsistentNaming")]
        private const uint HeaderCigam64Bit = 0xCFFAEDFE;

        #region Properties

        public uint Magic { get; set; }

        public MachCpuType CpuType { get; set; }

        public MachCpuSubType CpuSubType { get; set; }

        public MachFileType FileType { get; set; }

        public uint NumberOfCommands { get; set; }

        public uint SizeOfCommands { get; set; }

        public MachHeaderFlags Flags { get; set; }

        public uint Reserved { get; set; }

        /// <summary>
        /// Carried to every later read of load commands, so they swap bytes the same way the header
        /// did.
        /// </summary>
        public bool BitsReversed { get; set; }

        #endregion Properties

        #region Static methods

        /// <summary>
        /// The file is opened, parsed from offset zero and closed; a missing or unreadable file is
        /// logged at Info level and gives null instead of an exception.
        /// </summary>
        internal static MachHeader GetHeaderForFile(string filePath)
        {
            try
            {
                // Need to open for reading in a way that readers are also supported (normally FileShare.Read is used)
                using (var fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return GetHeaderFromFileStream(fs);
            }
            catch (Exception ex)
            {
                Logger.Info($"Error trying to get Mach-O header for file '{filePath}': {ex.Message}.");
            }

            return null;
        }

        [SuppressMessage("ReSharper", "BitwiseOperatorOnEnumWithoutFlags")]
        internal static MachHeader GetHeaderFromFileStream(FileStream fs)
        {
            // Checked outside the try block, so a null stream reaches the caller as an exception
            // rather than a null result.
            if (fs == null) throw new ArgumentNullException(nameof(fs));

            try
            {
                // Magic number is always expected to be in non-reversed order.
                if (!fs.TryGetNextUInt(false, out var magic)) return null;

                var reverseBytes = false;
                switch (magic)
                {
                    case HeaderCigam32Bit:
                    case HeaderCigam64Bit:
                        reverseBytes = true;
                        break;
                    case HeaderMagic32Bit:
                    case HeaderMagic64Bit:
                        break;
                    default:
                        return null;
                }

                // Other properties are reversed if needed.
                if (!fs.TryGetNextUInt(reverseBytes, out var cpuType)) return null;
                if (!fs.TryGetNextUInt(reverseBytes, out var cpuSubType)) return null;
                if (!fs.TryGetNextUInt(reverseBytes, out var fileType)) return null;
                if (!fs.TryGetNextUInt(reverseBytes, out var noCmds)) return null;
                if (!fs.TryGetNextUInt(reverseBytes, out var sizeOfCmds)) return null;
                if (!fs.TryGetNextUInt(reverseBytes, out var flags)) return null;
                // Only 64-bit headers have the reserved field; load commands follow right after.
                uint reserved = 0;
                // A 32-bit header is seven four-byte fields, 28 bytes; a 64-bit one adds this
                // field, for 32 bytes.
                if ((magic == HeaderMagic64Bit || magic == HeaderCigam64Bit) && !fs.TryGetNextUInt(reverseBytes, out reserved)) return null;

                // CPU type and subtype keep only their low 24 bits, so a raw 0x01000007 is stored
                // as 0x00000007; the enum casts accept any value.
                return new MachHeader
                {
                    Magic = magic,
                    CpuType = (MachCpuType) (cpuType & 0x00ffffff),
                    CpuSubType = (MachCpuSubType) (cpuSubType & 0x00ffffff),
                    FileType = (MachFileType) fileType,
                    NumberOfCommands = noCmds,
                    SizeOfCommands = sizeOfCmds,
                    Flags = (MachHeaderFlags) flags,
                    Reserved = reserved,
                    BitsReversed = reverseBytes
                };
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error trying to get Mach-O header for stream.");
            }

            return null;
        }

        #endregion Static methods
    }
}
