/*
 * Inspects macOS application bundle directories: it recognises one, finds the newest write time
 * inside it, hashes it and sums its size. GetLastWriteTime and GetSize both walk the bundle with
 * FileSystem.NavigateDirectory. Each passes a directory callback that decides whether to descend,
 * and a file callback that updates a value captured in the closure. Directories that are reparse
 * points are neither descended nor counted. Hash gives DirectoryHasher the same exclusion list
 * that GetLastWriteTime checks, so hashing and timestamping skip the same subdirectories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Zendedex.Agent.Common.Security.Cryptography;
using Zendedex.Agent.FileInventory.DirectoryHashing;

namespace Zendedex.Agent.FileInventory
{
    namespace Utility
    {
        public static class ApplicationBundle
        {
            /// <summary>
            /// True only when three things hold: the directory exists, its name ends in ".app" or
            /// ".xpc" once trailing separators are trimmed, and it contains Contents/Info.plist. So
            /// "Foo.app/" matches, but "Foo.APP" does not, because the comparison is ordinal.
            /// </summary>
            public static bool IsDirectoryApplicationBundle(this string directory)
            {
                if (Directory.Exists(directory)
                    && (directory.TrimEnd(Path.DirectorySeparatorChar).EndsWith(".app", StringComparison.Ordinal)
                    || directory.TrimEnd(Path.DirectorySeparatorChar).EndsWith(".xpc", StringComparison.Ordinal))
                )
                {
                    return File.Exists(Path.Combine(directory, "Contents", "Info.plist"));
                }

                return false;
            }

            /// <summary>
            /// Paths relative to the bundle root; IsDirectoryExcluded resolves each one against the
            /// bundle before comparing.
            /// </summary>
            private static readonly string[] ExcludedRelativeDirectories = new string[0];

            /// <summary>
            /// Returns the latest write time, in local time, across the bundle root, every visited
            /// subdirectory and every file. A path that does not exist yields DateTime.MinValue,
            /// because NavigateDirectory returns without calling either callback.
            /// </summary>
            public static DateTime GetLastWriteTime(string applicationBundlePath)
            {
                var lastWriteTime = DateTime.MinValue;
                Action<string> fileNavFunc = file =>
                {                       
                    var fileWriteTime = File.GetLastWriteTime(file);
                    if (fileWriteTime > lastWriteTime)
                    {
                        lastWriteTime = fileWriteTime;
                    }
                };

                Func<string, bool> directoryNavFunc = dir =>
                {
                    if (FileSystem.IsReparsePoint(dir))
                    {
                        Elderen.Diagnostics.Logger.Verbose("Skipping " + dir + " in GetLastWriteTime because it's a symlink!");
                        // Returning false stops NavigateDirectory from listing this directory, so
                        // nothing beneath a link is counted.
                        return false;
                    }                        

                    if (IsDirectoryExcluded(dir, applicationBundlePath))
                    {
                        return false;
                    }                        

                    var directoryWriteTime =  Directory.GetLastWriteTime(dir);
                    if (directoryWriteTime > lastWriteTime)
                    {
                        lastWriteTime = directoryWriteTime;
                    }                        

                    return true;
                };

                FileSystem.NavigateDirectory(applicationBundlePath, directoryNavFunc, fileNavFunc);
                return lastWriteTime;
            }

            /// <summary>
            /// Compares full paths, so "App.app/./X" and "App.app/X" count as the same directory;
            /// the string comparison itself is case-sensitive.
            /// </summary>
            private static bool IsDirectoryExcluded(string directoryToCheck, string applicationBundlePath)
            {
                foreach(var excludedRelativePath in ExcludedRelativeDirectories)
                {
                    var excludedPath = Path.Combine(applicationBundlePath, excludedRelativePath);
                    if (Path.GetFullPath(directoryToCheck).Equals(Path.GetFullPath(excludedPath)))
                    {
                        return true;
                    }
                }

                return false;
            }
            
            public static IDictionary<Guid, string> Hash(string applicationBundlePath, IHashAlgorithmProvider hashAlgorithmProvider)
            {
                var directoryHasher = new DirectoryHasher(applicationBundlePath, hashAlgorithmProvider, ExcludedRelativeDirectories);
                return directoryHasher.Hash();
            }
            
            /// <summary>
            /// Sums the byte lengths of files under the bundle, skipping linked directories. A
            /// missing path gives 0, and a file whose length cannot be read is dropped by
            /// NavigateDirectory's per-file catch.
            /// </summary>
            public static long GetSize(string applicationBundlePath)
            {
                long totalSize = 0;

                Action<string> fileNavFunc = file =>
                {                      
                    var fi = new FileInfo(file);             
                    totalSize += fi.Length;                
                };

                Func<string, bool> directoryNavFunc = dir =>
                {
                    if (FileSystem.IsReparsePoint(dir))
                    {
                        Elderen.Diagnostics.Logger.Verbose("Skipping " + dir + " in GetSize because it's a symlink!");
                        return false;
                    }
                        
                    return true;
                };

                FileSystem.NavigateDirectory(applicationBundlePath, directoryNavFunc, fileNavFunc);
                return totalSize;
            }
        }
    }
}
