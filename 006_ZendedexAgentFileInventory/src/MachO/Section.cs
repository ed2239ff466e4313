using Elderen.Diagnostics;
using System;
using System.IO;
using Zendedex.Agent.FileInventory.Utility;

namespace Zendedex.Agent.FileInventory.MachO
{
    /// <summary>
    /// Represents Mach-O section information.
    /// </summary>
    internal sealed class Section
    {
        /// <summary>
        /// Section name has a fixed length of 16 characters.
        /// </summary>
        private const uint SectionNameLength = 16;

        /// <summary>
        /// The name of the section.
        /// </summary>
        public string SectionName { get; private set; }

        /// <summary>
        /// The name of the parent segment command.
        /// </summary>
        public string SegmentName { get; private set; }

        /// <summary>
        /// The address where the section's bytes are to be loaded.
        /// </summary>
        public ulong MemoryAddress { get; private set; }

        /// <summary>
        /// The actual size in bytes of the section in the process's address space.
        /// </summary>
        /// <remarks>If the section is zero-filled (S_ZEROFILL), the size in the process's address space 
        /// will be greater than the size of the section in the Mach-O file.</remarks>
        public ulong MemorySize { get; private set; }

        /// <summary>
        /// The file offset of the first byte of the section.
        /// </summary>
        /// <remarks>If the section is zero-filled (S_ZEROFILL), the file size will be zero.</remarks>
        public uint FileOffset { get; private set; }

        /// <summary>
        /// The byte alignment of this section when in memory.
        /// </summary>
        public uint SectionAlignment { get; private set; }

        /// <summary>
        /// The file offset of the relocation entries for this section.
        /// </summary>
        public uint RelocationEntriesOffset { get; private set; }

        /// <summary>
        /// The number of relocation entires this section has.
        /// </summary>
        public uint NumberOfRelocationEntries { get; private set; }

        /// <summary>
        /// This member describes the type of the section and any attributes the section has.
        /// </summary>
        public uint Flags { get; private set; }

        /// <summary>
        /// This 32-bit value is reserved for use by the system. 
        /// </summary>
        public uint Reserved1 { get; private set; }

        /// <summary>
        /// This 32-bit value is reserved for use by the system.
        /// </summary>
        public uint Reserved2 { get; private set; }

        /// <summary>
        /// This 32-bit value is reserved for use by the system.
        /// </summary>
        public uint Reserved3 { get; private set; }

        /// <summary>
        /// Reads the section into memory from the given FileStream.
        /// </summary>
        /// <param name="fs">The file stream to read from.</param>
        /// <param name="reverseBytes">Determines if the bytes need to be reversed for CLR integers. 
        /// Default is false.</param>
        /// <returns></returns>
        public static Section GetSectionForFileStream(FileStream fs, bool reverseBytes)
        {
            // Fields are read in the fixed order of the 64-bit section header, so each read must
            // stay in sequence; any short read returns null and leaves the stream partly advanced.
            try
            {
                // The name field is a fixed 16 bytes regardless of the text inside, so exactly
                // that many bytes are consumed to keep the following fields aligned.
                string sectionName;
                if (!fs.TryGetAsciiString(SectionNameLength, out sectionName))
                {
                    return null;
                }

                string segmentName;
                // The parent segment name is stored again inside each section header, also as a
                // fixed 16 bytes.
                if (!fs.TryGetAsciiString(SectionNameLength, out segmentName))
                {
                    return null;
                }

                ulong addr;
                // Address and size are 64-bit here, so this reader fits 64-bit Mach-O headers
                // only.
                if (!fs.TryGetNextULong(reverseBytes, out addr))
                {
                    return null;
                }

                ulong size;
                if (!fs.TryGetNextULong(reverseBytes, out size))
                {
                    return null;
                }

                uint offset;
                // From the file offset onward the fields shrink to 32 bits, so the reads switch
                // from TryGetNextULong to TryGetNextUInt.
                if (!fs.TryGetNextUInt(reverseBytes, out offset))
                {
                    return null;
                }

                uint align;
                if (!fs.TryGetNextUInt(reverseBytes, out align))
                {
                    return null;
                }

                uint relOff;
                if (!fs.TryGetNextUInt(reverseBytes, out relOff))
                {
                    return null;
                }

                uint numRel;
                if (!fs.TryGetNextUInt(reverseBytes, out numRel))
                {
                    return null;
                }

                uint flags;
                if (!fs.TryGetNextUInt(reverseBytes, out flags))
                {
                    return null;
                }

                uint r1;
                if (!fs.TryGetNextUInt(reverseBytes, out r1))
                {
                    return null;
                }

                uint r2;
                if (!fs.TryGetNextUInt(reverseBytes, out r2))
                {
                    return null;
                }

                uint r3;
                // The third reserved word is read even though it is unused, so the stream ends
                // exactly at the start of the next section header.
                if (!fs.TryGetNextUInt(reverseBytes, out r3))
                {
                    return null;
                }

                return new Section()
                {
                    SectionName = sectionName,
                    SegmentName = segmentName,
                    MemoryAddress = addr,
                    MemorySize = size,
                    FileOffset = offset,
                    SectionAlignment = align,
                    RelocationEntriesOffset = relOff,
                    NumberOfRelocationEntries = numRel,
                    Flags = flags,
                    Reserved1 = r1,
                    Reserved2 = r2,
                    Reserved3 = r3,
                };
            }
            catch (Exception e)
            {
                // Any unexpected stream error is logged and turned into null, so callers see a
                // single failure signal.
                Logger.Exception(e, "Unable to parse section for file stream.");
            }
            return null;
        }
    }
}
