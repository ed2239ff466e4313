using System;
using System.IO;
using Elderen.Diagnostics;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.PropertyLists;
using Zendedex.Agent.Common.Runtime;
using static Zendedex.Agent.FileInventory.Utility.Deserialization;

namespace Zendedex.Agent.FileInventory.MachO
{
    /// <summary>
    ///     Provides methods related to analysis of Mach-O executables.
    /// </summary>
    [Export(typeof(IMachOExecutableHelper))]
    public class MachOExecutableHelper : IMachOExecutableHelper
    {
        #region IMachOExecutableHelper implementation

        /// <summary>
        ///     Gets the Mach-O header for a given executable.
        /// </summary>
        /// <param name="fullFilePath">The full path to the executable file on disk.</param>
        /// <returns>A <see cref="MachHeader" /> object if successful; or <c>null</c> on failure.</returns>
        /// <exception cref="ArgumentNullException">The given file path is null.</exception>
        public MachHeader GetHeaderForExecutable(string fullFilePath)
        {
            return MachHeader.GetHeaderForFile(fullFilePath);
        }

        /// <summary>
        ///     Gets the embedded digital signature for a given executable.
        /// </summary>
        /// <param name="fullFilePath">The full path to the executable file on disk.</param>
        /// <returns>A byte array containing the digital signature if successful; or <c>null</c> on failure.</returns>
        public byte[] GetEmbeddedDigitalSignatureForExecutable(string fullFilePath)
        {
            if (!File.Exists(fullFilePath)) return null;

            try
            {
                // Need to open for reading in a way that readers are also supported (normally FileShare.Read is used)
                using (var fs = File.Open(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // First get header
                    var machHeader = MachHeader.GetHeaderFromFileStream(fs);
                    if (machHeader == null) return null;

                    MachCodeSignatureCommand codeSigCmd = null;

                    // Now get load commands
                    for (var i = 0; i < machHeader.NumberOfCommands; ++i)
                    {
                        // The command start is remembered because skipping relies on the command
                        // size measured from there.
                        var pos = fs.Position;
                        var lc = LoadCommand.GetLoadCommandFromFileStream(fs, machHeader.BitsReversed);
                        if (lc == null) return null;

                        if (lc.CommandType == MachLoadCommandType.LC_CODE_SIGNATURE)
                        {
                            codeSigCmd = MachCodeSignatureCommand.GetCodeSignatureCommandFromFileStream(fs,
                                machHeader.BitsReversed);
                            break;
                        }

                        // A command size of zero would not advance the stream, so the same command
                        // is reread on every remaining iteration.
                        fs.Position = pos + lc.CommandSize;
                    }

                    if (codeSigCmd == null) return null;

                    fs.Position = codeSigCmd.FileOffset;

                    // Signature data is always big-endian, whatever the executable's byte order,
                    // hence reversed reads here and below.
                    var superBlob = MachSuperBlob.DeserializeFromStream(fs, true);
                    if (superBlob == null)
                    {
                        Logger.Warning(
                            $"Error parsing super blob for file '{fullFilePath}'. Possible parsing logic flaw.");
                        return null;
                    }

                    byte[] signature = null;

                    for (var i = 0; i < superBlob.BlobIndexCount; ++i)
                    {
                        // Blob offsets are relative to the start of the signature data, for
                        // example offset 0x200 with data at 0x1000 reads at 0x1200.
                        fs.Position = codeSigCmd.FileOffset + superBlob.BlobIndices[i].BlobOffset;

                        if (!fs.TryGetNextUInt(true, out var magic))
                        {
                            Logger.Warning(
                                $"Error parsing blob #{i} for file '{fullFilePath}'. Possible parsing logic flaw.");
                            return null;
                        }

                        // ReSharper disable once SwitchStatementMissingSomeCases
                        switch (magic)
                        {
                            // Only these two blob types are kept; other blobs are skipped, and a
                            // later matching blob would replace an earlier one.
                            case 0xFADE0B01: // CMS signature blob (blob wrapper) of an embedded signature
                            case 0xFADE0CC1: // Magic signature blob
                                if (!fs.TryGetNextUInt(true, out var length))
                                {
                                    Logger.Warning(
                                        $"Error parsing signature blob's size for file '{fullFilePath}'. Possible parsing logic flaw.");
                                    return null;
                                }

                                // The length includes the eight-byte blob header already read.
                                length -= 8;
                                if (length > int.MaxValue || length > fs.Length - fs.Position)
                                {
                                    Logger.Warning(
                                        $"Signature blob size for file '{fullFilePath}' exceeds the remaining file length. Possible parsing logic flaw.");
                                    return null;
                                }

                                signature = new byte[length];

                                if (fs.Read(signature, 0, (int) length) != length)
                                {
                                    Logger.Warning(
                                        $"Error reading in full signature blob for file '{fullFilePath}'. Possible parsing logic flaw.");
                                    return null;
                                }

                                break;
                        }
                    }

                    return signature;
                }
            }
            catch (Exception ex)
            {
                Logger.Info($"Unable to get embedded digital signature for file {fullFilePath}: {ex.Message}.");
            }

            return null;
        }

        /// <summary>
        ///     Gets the embedded property list for a given executable by finding the "__info_plist" section
        ///     in the "__TEXT" segment.
        /// </summary>
        /// <param name="fullFilePath">The full path to the executable file on disk.</param>
        /// <param name="isExecutable">
        ///     Signals whether the file passed in as <paramref name="fullFilePath" /> is known to be an
        ///     executable. This is to allow fallback to other possible methods to get the info property list.
        /// </param>
        /// <returns>A PropertyList object if successful; or <c>null</c> on failure.</returns>
        public PropertyList GetEmbeddedPropertyListForExecutable(string fullFilePath, out bool isExecutable)
        {
            isExecutable = false;
            try
            {
                // Need to open for reading in a way that readers are also supported (normally FileShare.Read is used)
                using (var fs = File.Open(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // First get header
                    var machHeader = MachHeader.GetHeaderFromFileStream(fs);
                    if (machHeader == null)
                    {
                        Logger.Verbose($"No Mach-O header for file '{fullFilePath}'.");
                        return null;
                    }

                    isExecutable = true;

                    // Now get load commands
                    for (var i = 0; i < machHeader.NumberOfCommands; ++i)
                    {
                        var pos = fs.Position;
                        var lc = LoadCommand.GetLoadCommandFromFileStream(fs, machHeader.BitsReversed);
                        if (lc == null)
                        {
                            Logger.Verbose(
                                $"Unable to get LoadCommand from Mach-O file '{fullFilePath}' at position {pos}.");
                            return null;
                        }

                        // We only need a segment command for this inventor
                        if (lc.CommandType != MachLoadCommandType.LC_SEGMENT_64 || lc.CommandSize == 0)
                        {
                            fs.Position = pos + lc.CommandSize;
                            continue;
                        }

                        var sc = SegmentCommand.GetSegmentCommandFromFileStream(fs, machHeader.BitsReversed);
                        if (sc == null)
                        {
                            Logger.Verbose(
                                $"Unable to get SegmentCommand from Mach-O file '{fullFilePath}' at position {pos}.");
                            return null;
                        }

                        // Seek to next lc if segment name does not equal __TEXT
                        if (!sc.SegmentName.Equals("__TEXT"))
                        {
                            fs.Position = pos + lc.CommandSize;
                            continue;
                        }

                        // Now parse the sections for the info plist section
                        for (uint j = 0; j < sc.NumberOfSections; ++j)
                        {
                            var section = Section.GetSectionForFileStream(fs, machHeader.BitsReversed);
                            if (section == null)
                            {
                                Logger.Verbose(
                                    $"Unable to get Section from Mach-O file '{fullFilePath}' at position {pos}.");
                                return null;
                            }

                            if (!section.SectionName.Equals("__info_plist")) continue;

                            // Seeking here moves the stream off the section list; a failed read
                            // that continues will parse the next section from the plist's
                            // location.
                            fs.Position = section.FileOffset;

                            // Memory size is used as the byte count; for this section it equals
                            // the on-disk size.
                            if (!fs.TryGetUtf8String((uint) section.MemorySize, out var xml))
                            {
                                Logger.Warning("Unable to read full section plist xml.");
                                continue;
                            }

                            // Now we have the xml string of our property list.
                            return PropertyList.Parse(xml);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Info(
                    $"Unable to get embedded property list for executable {fullFilePath}: {ex.Message}.");
            }

            return null;
        }

        /// <summary>
        ///     Verifies the signature of a given Mach-O executable.
        /// </summary>
        /// <param name="fullFilePath">The full path to the executable file on disk.</param>
        /// <returns><c>true</c> if the signature checks out; <c>false</c> otherwise.</returns>
        public bool VerifyExecutableSignature(string fullFilePath)
        {
            // Any failure to run codesign counts as invalid, so callers cannot tell an unchecked
            // signature from a bad one.
            try
            {
                // Exit code zero from codesign means the signature verified.
                using (var process = Script.RunAsync($"codesign --verify {QuoteForShell(fullFilePath)}"))
                {
                    process.WaitForExit();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    $"Failed to check validity of signature for file '{fullFilePath}': {ex.Message}.");
                return false;
            }
        }

        /// <summary>
        /// Decides from the first character of the long listing: "-" marks a regular file, so
        /// directories and links give false; failures and a two-second timeout also give false.
        /// </summary>
        public bool VerifyFileIsRegularFile(string fullFilePath)
        {
            var isRegularFile = false;

            try
            {
                Script.Run($"ls -ld {QuoteForShell(fullFilePath)}", 2000, default,
                    stdout => isRegularFile |= !string.IsNullOrEmpty(stdout) && stdout[0] == '-');
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    $"Failed to check if file {fullFilePath} is a regular file: {ex.Message}.");
            }

            return isRegularFile;

        }

        #endregion IMachOExecutableHelper implementation

        #region Private methods

        /// <summary>
        /// Wraps in single quotes and turns each inner quote into close, escaped quote, reopen, so
        /// "a'b" becomes 'a'\''b' and file names with spaces or shell characters reach the command
        /// as one literal argument.
        /// </summary>
        private static string QuoteForShell(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        #endregion Private methods
    }
}
