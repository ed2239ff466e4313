/*
 * Walks directory trees breadth-first and resolves native paths through libSystem on macOS.
 * NavigateDirectory visits the root first, then each queued directory in turn. For each one it
 * asks directoryNavFunc whether to enter it, and only then lists its subdirectories and runs
 * fileNavFunc on its files. I/O and permission errors are absorbed per file or per directory.
 * RealPath and the byte helpers exchange NUL-terminated UTF-8 buffers with the native realpath
 * call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Zendedex.Agent.FileInventory
{
    namespace Utility
    {
        public static class FileSystem
        {
            public static void NavigateDirectory(string rootDirectoryToNavigate, Func<string, bool> directoryNavFunc, Action<string> fileNavFunc)
            {
                if (!Directory.Exists(rootDirectoryToNavigate))
                {
                    return;
                }

                // Example: a root R holding file b, file a and subdirectory S gives
                // directoryNavFunc(R), fileNavFunc(R/a), fileNavFunc(R/b), then
                // directoryNavFunc(R/S). Array.Sort uses the default, culture-aware string
                // comparer.
                var directoryQueue = new Queue<string>();
                directoryQueue.Enqueue(rootDirectoryToNavigate);
                while(directoryQueue.Count > 0)
                {
                    // An IOException or UnauthorizedAccessException from the callback or a listing
                    // abandons only the rest of this directory. Subdirectories queued before a
                    // failing GetFiles are still visited; other exception types escape the walk.
                    try
                    {
                        //Dequeue the directory
                        var currentDirectory = directoryQueue.Dequeue();
                        // False skips this directory's contents entirely, and its subdirectories
                        // are never queued.
                        if (!directoryNavFunc(currentDirectory))
                        {
                            continue;
                        }

                        //Enqueue the subdirectories, sorted alphabetically
                        var subDirectories = Directory.GetDirectories(currentDirectory);                       
                        Array.Sort(subDirectories);
                        foreach (var subDirectory in subDirectories)
                        {
                            directoryQueue.Enqueue(subDirectory);
                        }

                        //Execute the fileNavFunc on each file sorted alphabetically
                        var filesInDirectory = Directory.GetFiles(currentDirectory);                       
                        Array.Sort(filesInDirectory);
                        foreach (var file in filesInDirectory)
                        {
                            // A failing file is skipped, not the rest of the directory.
                            try
                            {
                                fileNavFunc(file);
                            }
                            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                            {
                            }
                        }
                    }
                    catch(IOException)
                    {
                        // Ignore named pipes (eg. /tmp/launch-qGJUlp/org.macosforge.xquartz:0)
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Ignore FilePath/SymLinkPath/LinkedPath.
                    }
                }
            }

            // Get the file attributes for file or directory.
            public static bool IsReparsePoint(string dir)
            {
                // .NET on Unix reports a symbolic link with the ReparsePoint attribute, which is
                // why callers treat this as a link test.
                var info = new DirectoryInfo(dir);
                return (info.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
            }

            /// <summary>
            /// Returns the raw 1024-byte output buffer; ByteArrayToName turns it into text up to
            /// the first NUL.
            /// </summary>
            public static byte[] RealPath(string path)
            {
                byte[] result = new byte[1024];
                byte[] bytes = NameToByteArray(path);
                NativeMethods.realpath(bytes, result);
                return result;
            }

            /// <summary>
            /// Decodes up to the first zero byte, or the whole array if there is none: { 0x61,
            /// 0x62, 0, 0x63 } gives "ab".
            /// </summary>
            internal static string ByteArrayToName(byte[] namebytes)
            {
                int pos;

                // look for first 0-byte
                for (pos = 0; pos < namebytes.Length; pos++)
                {
                    if (namebytes[pos] == 0)
                    {
                        break;
                    }
                }

                return System.Text.Encoding.UTF8.GetString(namebytes, 0, pos);
            }

            internal static byte[] NameToByteArray(String name)
            {
                // The extra byte stays zero and terminates the C string: "é" takes 2 UTF-8 bytes
                // plus the terminator, so 3.
                int n = System.Text.Encoding.UTF8.GetByteCount(name) + 1;

                byte[] bytes = new byte[n];
                System.Text.Encoding.UTF8.GetBytes(name, 0, name.Length, bytes, 0);
                return bytes;
            }
        }
    }

    internal static class NativeMethods
    {
        [DllImport("libSystem.dylib", SetLastError = true)]
        internal static extern IntPtr realpath(
            [MarshalAs(UnmanagedType.LPArray)] Byte[] filename,
            [MarshalAs(UnmanagedType.LPArray)] Byte[] resolvedname
        );
    }
}
