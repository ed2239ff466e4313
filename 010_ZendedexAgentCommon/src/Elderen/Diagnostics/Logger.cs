/*
 * Writes timestamped, level-tagged lines to standard output and, after a successful Open, appends
 * them to a file too. One lock guards the file writer, so Open, Close and Write never interleave
 * and lines from different threads stay whole. A failed Open leaves console logging only and
 * reports the failure on standard error.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Elderen.Diagnostics
{
    /// <summary>
    /// The process log: every line goes to the console and, once <see cref="Open"/> has named a
    /// file, to that file.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();
        private static StreamWriter _file;

        public static void Open(string path)
        {
            lock (Sync)
            {
                // Closes any previous file first, so a second Open switches files. The lock is
                // re-entrant, so this nested call does not deadlock.
                Close();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // Append keeps earlier lines, ReadWrite sharing lets other processes open the
                    // file meanwhile, and AutoFlush writes each line at once.
                    _file = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Cannot open log file {path}: {ex.Message}");
                }
            }
        }

        public static void Close()
        {
            lock (Sync)
            {
                _file?.Dispose();
                _file = null;
            }
        }

        /// <summary>
        /// Trace and Verbose both log at Verbose level; no level is filtered out.
        /// </summary>
        public static void Trace(string format, params object[] args) => Write(TraceEventType.Verbose, format, args);

        public static void Verbose(string format, params object[] args) => Write(TraceEventType.Verbose, format, args);

        public static void Info(string format, params object[] args) => Write(TraceEventType.Information, format, args);

        public static void Warning(string format, params object[] args) => Write(TraceEventType.Warning, format, args);

        public static void Error(string format, params object[] args) => Write(TraceEventType.Error, format, args);

        public static void Exception(Exception exception, string format, params object[] args)
            => Exception(exception, TraceEventType.Error, format, args);

        public static void Exception(Exception exception, TraceEventType eventType, string format, params object[] args)
            => Write(eventType, Format(format, args) + Environment.NewLine + exception);

        private static void Write(TraceEventType eventType, string format, params object[] args)
        {
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{eventType}] {Format(format, args)}";
            lock (Sync)
            {
                Console.WriteLine(line);
                _file?.WriteLine(line);
            }
        }

        /// <summary>
        /// With no args the format is used as is, so braces in plain messages don't throw
        /// FormatException.
        /// </summary>
        private static string Format(string format, object[] args)
            => args == null || args.Length == 0 ? format : string.Format(format, args);
    }
}
