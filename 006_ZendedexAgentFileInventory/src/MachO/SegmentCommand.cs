using Elderen.Diagnostics;
using System;
using System.IO;
using Zendedex.Agent.FileInventory.Utility;

namespace Zendedex.Agent.FileInventory.MachO
{
    /// <summary>
    /// Represents a segment load command of a Mach-O executable.
    /// </summary>
    internal sealed class SegmentCommand
    {
        /// <summary>
        /// Segment names have a fixed length of 16 ASCII chars.
        /// </summary>
        private const uint SegmentNameLength = 16;

        /// <summary>
        /// The name of the segment.
        /// </summary>
        public string SegmentName { get; private set; }

        /// <summary>
        /// The address of the segment when this executable is loaded in memory.
        /// </summary>
        public ulong SegmentMemoryAddress { get; private set; }

        /// <summary>
        /// The size of the segment in bytes.
        /// </summary>
        public ulong SegmentMemorySize { get; private set; }

        /// <summary>
        /// The position of this segment in the mach-o file.
        /// </summary>
        public ulong SegmentFileOffset { get; private set; }

        /// <summary>
        /// Size of the segment in the mach-o file.
        /// </summary>
        public ulong SegmentFileSize { get; private set; }

        /// <summary>
        /// Maximum virtual memory protections for this segment.
        /// </summary>
        public VirtualMachineProtections MaximumVmProtection { get; private set; }

        /// <summary>
        /// Initial virtual memory protections for this segment.
        /// </summary>
        public VirtualMachineProtections InitialVmProtection { get; private set; }

        /// <summary>
        /// Number of segment load commands collocated in this segment.
        /// </summary>
        public uint NumberOfSections { get; private set; }

        /// <summary>
        /// Flags for the segment.
        /// </summary>
        public uint Flags { get; private set; }
        
        /// <summary>
        /// Gets the Segment load command for the file stream and reads it into the structure.
        /// </summary>
        /// <param name="fs">The file stream containing the load information.</param>
        /// <param name="reverseBytes">Should the bytes be reversed to be read?</param>
        /// <returns>The deserialized segment command, or null if it doesn't exist or can't be deserialized.</returns>
        public static SegmentCommand GetSegmentCommandFromFileStream(FileStream fs, bool reverseBytes)
        {
            // Reads follow the 64-bit segment command layout after its command and size words; the
            // caller must place the stream at the segment name.
            try
            {
                string segmentName;
                // A fixed 16-byte name is consumed whatever its text length, keeping the later
                // fields at their offsets.
                if (!fs.TryGetAsciiString(SegmentNameLength, out segmentName))
                {
                    return null;
                }

                ulong vmAddr;
                if (!fs.TryGetNextULong(reverseBytes, out vmAddr))
                {
                    return null;
                }

                ulong vmSize;
                if (!fs.TryGetNextULong(reverseBytes, out vmSize))
                {
                    return null;
                }

                ulong fileOff;
                // File offset and size are 64-bit here as well, which ties this reader to the
                // 64-bit segment command.
                if (!fs.TryGetNextULong(reverseBytes, out fileOff))
                {
                    return null;
                }

                ulong fileSize;
                if (!fs.TryGetNextULong(reverseBytes, out fileSize))
                {
                    return null;
                }

                uint maxProtection;
                if (!fs.TryGetNextUInt(reverseBytes, out maxProtection))
                {
                    return null;
                }

                uint initProtection;
                if (!fs.TryGetNextUInt(reverseBytes, out initProtection))
                {
                    return null;
                }

                uint numSecs;
                // This count tells the caller how many section headers follow this command in the
                // stream.
                if (!fs.TryGetNextUInt(reverseBytes, out numSecs))
                {
                    return null;
                }

                uint flags;
                if (!fs.TryGetNextUInt(reverseBytes, out flags))
                {
                    return null;
                }

                // Protection words are cast straight to the enum, so values outside the defined
                // flags are kept as raw bits.
                return new SegmentCommand()
                {
                    SegmentName = segmentName,
                    SegmentMemoryAddress = vmAddr,
                    SegmentMemorySize = vmSize,
                    SegmentFileOffset = fileOff,
                    SegmentFileSize = fileSize,
                    MaximumVmProtection = (VirtualMachineProtections)maxProtection,
                    InitialVmProtection = (VirtualMachineProtections)initProtection,
                    NumberOfSections = numSecs,
                    Flags = flags,
                };
            }
            catch (Exception e)
            {
                // Exceptions are logged and reported as null, the same result as a short read.
                Logger.Exception(e, "Unable to parse segment command from file stream.");
            }
            return null;
        }
    }
}
