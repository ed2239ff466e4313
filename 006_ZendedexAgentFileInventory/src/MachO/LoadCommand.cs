/*
 * Reads one load command's leading type and size values from the stream's current position, using
 * the header's byte order. It returns null if either read fails or throws, and logs any exception.
 */
using System;
using System.IO;
using Elderen.Diagnostics;
using Zendedex.Agent.FileInventory.Utility;

namespace Zendedex.Agent.FileInventory.MachO
{
    internal sealed class LoadCommand
    {
        #region Properties

        public MachLoadCommandType CommandType { get; private set; }

        public uint CommandSize { get; private set; }

        #endregion Properties

        #region Static methods

        /// <summary>
        /// Callers note the stream position before calling and later seek to that position plus
        /// CommandSize, so the size is taken to cover the whole command, including these two
        /// values.
        /// </summary>
        internal static LoadCommand GetLoadCommandFromFileStream(FileStream fs, bool reverseBytes)
        {
            try
            {
                if (!fs.TryGetNextUInt(reverseBytes, out var cmdType)) return null;

                if (!fs.TryGetNextUInt(reverseBytes, out var cmdSize)) return null;

                return new LoadCommand
                {
                    CommandType = (MachLoadCommandType) cmdType,
                    CommandSize = cmdSize
                };
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Unable to parse load command from file stream.");
            }

            return null;
        }

        #endregion Static methods
    }
}
