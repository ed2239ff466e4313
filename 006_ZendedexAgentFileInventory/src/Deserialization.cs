/*
 * Reads fixed-size binary fields from the current position of a FileStream; each read advances the
 * position by the field width. Integers can be byte-reversed to convert between the file's byte
 * order and the host's. Strings are decoded and then stripped of trailing NUL padding. Every
 * reader goes through TryReadBytes, which bounds each read by a timeout and reports a short read
 * or any failure as false.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Elderen.Diagnostics;

namespace Zendedex.Agent.FileInventory
{
    namespace Utility
    {
        public static class Deserialization
        {
            private const int UnsignedIntByteCount = 4;
            private const int UnsignedLongByteCount = 8;
            private const int MaxWaitForRead = 1000;

            public static bool TryGetNextUInt(this FileStream fs, bool reverseBytes, out uint result)
            {
                result = 0U;

                if (!TryReadBytes(fs, UnsignedIntByteCount, out var bytes))
                    return false;

                // BitConverter uses host byte order. On a little-endian host the bytes 00 00 00 01
                // give 16777216 as read, and 1 when reversed.
                if (reverseBytes)
                    Array.Reverse(bytes);

                result = BitConverter.ToUInt32(bytes, 0);
                return true;
            }

            public static bool TryGetNextULong(this FileStream fs, bool reverseBytes, out ulong result)
            {
                result = 0U;

                if (!TryReadBytes(fs, UnsignedLongByteCount, out var bytes))
                    return false;

                if (reverseBytes)
                    Array.Reverse(bytes);

                result = BitConverter.ToUInt64(bytes, 0);
                return true;
            }

            public static bool TryGetAsciiString(this FileStream fs, uint size, out string result) =>
                TryGetString(fs, System.Text.Encoding.ASCII, size, out result);
            public static bool TryGetUtf8String(this FileStream fs, uint size, out string result) =>
                TryGetString(fs, System.Text.Encoding.UTF8, size, out result);

            public static bool TryGetString(FileStream fs, System.Text.Encoding encoding, uint maxByteLength, out string result)
            {
                result = null;
                if (!TryReadBytes(fs, maxByteLength, out var bytes))
                    return false;

                // Only trailing NULs are removed: a 16-byte field holding "abc" and thirteen zero
                // bytes yields "abc", while a zero in the middle is kept.
                result = encoding.GetString(bytes).TrimEnd('\0');
                return true;
            }

            /// <summary>
            /// data is assigned before reading, so it may be non-null even when the result is
            /// false. Getting fewer bytes than requested, for example near end of file, returns
            /// false.
            /// </summary>
            public static bool TryReadBytes(FileStream fs, uint numBytesToRead, out byte[] data)
            {
                data = null;
                try
                {
                    var bytes = new byte[numBytesToRead];
                    data = bytes;
                    using (var cancellationTokenSource = new CancellationTokenSource())
                    {
                        var readAsyncResult = fs.ReadAsync(bytes, 0, (int)numBytesToRead, cancellationTokenSource.Token);
                        if (readAsyncResult.Wait(MaxWaitForRead))
                        {
                            return readAsyncResult.Result == numBytesToRead;
                        }
                        // On timeout the pending read is cancelled and false is returned. Any
                        // exception, including one from allocating an oversized buffer, is logged
                        // and also gives false.
                        cancellationTokenSource.Cancel();
                        Logger.Info("Timed out trying to read from file.");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Info($"Unable to read from file: {ex.Message}.");
                    return false;
                }
            }      
        }
    }
}
