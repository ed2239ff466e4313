/*
 * Decides whether a path passes a file specification filter, in two stages. First come the
 * filter's own checks, which differ by kind of path. A directory is checked against FilePath and
 * the hidden, system and reparse-point flags. A file is checked against FilePath, the hidden and
 * system flags, and the wildcard names in FileSpec. Only if those pass are child filters fetched
 * by id through IClientItemManager. They are evaluated through the DoesFilterApply extension,
 * which dispatches on each child's contract type. All mandatory children must pass, at least one
 * include child must pass, and no exclude child may pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Elderen;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.FileInventory.Filters;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.FileInventory.Utility;

namespace Zendedex.Agent.FileInventory.Filters
{
    /// <summary>
    /// Determines if a path is a match for a given file filter.
    /// </summary>
    [Export(typeof(IFileFilterMatch<FileSpecificationFilterContract>))]
    public class FileSpecificationFilterMatch : IFileFilterMatch<FileSpecificationFilterContract>
    {
        /// <summary>
        /// Determines if the path matches the contract's filter.
        /// </summary>
        /// <param name="contract">The file filter to apply.</param>
        /// <param name="path">The path to check.</param>
        /// <returns>True if the filter match, false otherwise.</returns>
        public bool DoesFilterApply(FileFilterBaseContract contract, string path)
        {
            // No argument checks are made; a contract that is not a
            // FileSpecificationFilterContract makes the cast below throw InvalidCastException.
            return DoesFileSpecFilterApply(contract, path);
        }

        private static bool DoesFileSpecFilterApply(FileFilterBaseContract contract, string path)
        {
            var pathFilter = (FileSpecificationFilterContract)contract;
            // Any path that is not an existing directory, including one that does not exist at
            // all, takes the file branch.
            bool isDir = Directory.Exists(path);

            bool hitFilter = isDir
                ? DoesFileSpecFilterApplyToDirectory(pathFilter, path)
                : DoesFileSpecFilterApplyToFile(pathFilter, path);

            Logger.Verbose($"Main filter decision: {hitFilter}.");

            // Child filters are only fetched and run once the main decision passes, so a rejected
            // path never touches the client item manager.
            if (!hitFilter)
            {
                return false;
            }

            return Monitoring.LogFunctionTimeInMilliseconds(
                "Check child filters",
                () =>
                {
                    // The lambda below fills these three lists before they are read.
                    List<FileFilterBaseContract> mandatoryFilters = null;
                    List<FileFilterBaseContract> includeFilters = null;
                    List<FileFilterBaseContract> excludeFilters = null;

                    Monitoring.LogActionTimeInMilliseconds("Registering and finding sub-filters",
                        () =>
                        {
                            var clientItemManager = ServiceLocation.Resolve<IClientItemManager>();
                            // A null id list holds no child filters.
                            var mandatoryIds = pathFilter.ManditoryFilterIds ?? new List<Guid>();
                            var includeIds = pathFilter.IncludeFilterIds ?? new List<Guid>();
                            var excludeIds = pathFilter.ExcludeFilterIds ?? new List<Guid>();
                            // Interest in all child ids is registered in one call before any of
                            // them is read.
                            clientItemManager.RegisterInterest(mandatoryIds.Concat(includeIds).Concat(excludeIds));

                            // Each item's InnerContract must be a FileFilterBaseContract, or Cast
                            // throws when ToList runs.
                            mandatoryFilters = mandatoryIds
                                .Select(id => clientItemManager.GetItem(id, ItemUpdateMode.Immediate).InnerContract)
                                .Cast<FileFilterBaseContract>().ToList();
                            includeFilters = includeIds
                                .Select(id => clientItemManager.GetItem(id, ItemUpdateMode.Immediate).InnerContract)
                                .Cast<FileFilterBaseContract>().ToList();
                            excludeFilters = excludeIds
                                .Select(id => clientItemManager.GetItem(id, ItemUpdateMode.Immediate).InnerContract)
                                .Cast<FileFilterBaseContract>().ToList();
                        });

                    if (mandatoryFilters.Count > 0)
                    {
                        // Evaluate all mandatory filters.
                        foreach (var filter in mandatoryFilters)
                        {
                            // The first mandatory filter that fails rejects the path, and the
                            // remaining ones are not evaluated.
                            bool mandatoryDecision = filter.DoesFilterApply(path);
                            Logger.Verbose($"Mandatory filter {filter.Name} decision: {mandatoryDecision}.");
                            if (!mandatoryDecision)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        Logger.Verbose("No mandatory filters.");
                    }

                    if (includeFilters.Count > 0)
                    {
                        // The |= operator does not short-circuit, so every include filter runs and
                        // is evaluated even after one has matched.
                        bool includeFilterDecision = false;

                        // Evaluate all include filters (any).
                        foreach (var filter in includeFilters)
                        {
                            includeFilterDecision |= filter.DoesFilterApply(path);
                        }

                        Logger.Verbose($"Include filters decision: {includeFilterDecision}.");
                        if (!includeFilterDecision)
                        {
                            return false;
                        }
                    }
                    else
                    {
                        Logger.Verbose("No include filters.");
                    }

                    if (excludeFilters.Count > 0)
                    {
                        // Evaluate all exclude filters (any).
                        foreach (var filter in excludeFilters)
                        {
                            // Exclude children are cast to FileSpecificationFilterContract, so an
                            // exclude id naming another filter type throws InvalidCastException
                            // here.
                            var excludeFilter = (FileSpecificationFilterContract)filter;
                            // An exclude filter with a blank FilePath accepts every directory
                            // through DoesFileSpecFilterApplyToDirectory. Without this skip, such
                            // a file-only exclude filter would reject every directory.
                            if (isDir && string.IsNullOrWhiteSpace(excludeFilter.FilePath))
                            {
                                Logger.Verbose("Skipping filter '" + excludeFilter.Name + "' because this path is a directory and the filter doesn't have a directory filter.");
                                continue;
                            }

                            bool excludeFilterDecision = filter.DoesFilterApply(path);
                            Logger.Verbose($"Exclude filter {filter.Name} decision: {excludeFilterDecision}.");
                            if (excludeFilterDecision)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        Logger.Verbose("No exclude filters.");
                    }

                    return true;
                });
        }

        private static bool DoesFileSpecFilterApplyToDirectory(FileSpecificationFilterContract pathFilter, string path)
        {
            var dir = new DirectoryInfo(path);
            // A blank FilePath accepts any directory, and the attribute checks below are skipped
            // as well.
            if (string.IsNullOrWhiteSpace(pathFilter.FilePath))
            {
                Logger.Verbose("Path filter is empty. Navigating path '" + path + "'.");
                return true;
            }

            // The "%" wildcard also accepts any directory without attribute checks.
            if (pathFilter.FilePath.Equals("%"))
            {
                Logger.Verbose("Hit filter '" + pathFilter.Name + "' at path '" + dir.FullName + "' due to wildcard spec.");
                return true;
            }

            // Location is checked before attributes, so a directory in the wrong place is rejected
            // whatever its flags.
            if (!DoCommonDirectoryChecks(pathFilter, dir.FullName))
            {
                return false;
            }

            if (!pathFilter.IncludeHidden && (dir.Attributes & FileAttributes.Hidden) != 0)
            {
                Logger.Verbose("Excluding path '" + dir.FullName + "' because the specification doesn't allow hidden paths to be inventoried.");
                return false;
            }

            if (!pathFilter.IncludeSystem && (dir.Attributes & FileAttributes.System) != 0)
            {
                Logger.Verbose("Excluding path '" + dir.FullName + "' because the specification doesn't allow system paths to be inventoried.");
                return false;
            }

            // Each earlier flag check rejects on its own. As a result, the combined system-reparse
            // check after this one can only reject a directory when IncludeSystem and
            // IncludeReparse are both true.
            if (!pathFilter.IncludeReparse && (dir.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                Logger.Verbose("Excluding path '" + dir.FullName + "' because the specification doesn't allow reparse point paths to be inventoried.");
                return false;
            }

            // A system reparse point carries both the system and the reparse point attributes.
            if (!pathFilter.IncludeSystemReparse && (dir.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) == (FileAttributes.System | FileAttributes.ReparsePoint))
            {
                Logger.Verbose("Excluding path '" + dir.FullName + "' because the specification doesn't allow system reparse point paths to be inventoried.");
                return false;
            }

            return true;
        }

        private static bool DoesFileSpecFilterApplyToFile(FileSpecificationFilterContract fileFilter, string path)
        {
            // A blank FileSpec accepts any file, skipping the location and attribute checks.
            if (String.IsNullOrWhiteSpace(fileFilter.FileSpec))
            {
                return true;
            }

            var file = new FileInfo(path);
            // For files FilePath is optional; the check uses the parent directory, so
            // "/data/logs/a.txt" is checked as "/data/logs".
            if (!String.IsNullOrWhiteSpace(fileFilter.FilePath) && !DoCommonDirectoryChecks(fileFilter, file.DirectoryName))
            {
                return false;
            }

            // Files are checked only for the hidden and system flags; reparse-point flags are not
            // looked at.
            if (!fileFilter.IncludeHidden && (file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
            {
                Logger.Verbose("Excluding file '" + file.FullName + "' because the specification doesn't allow hidden paths to be inventoried.");
                return false;
            }

            if (!fileFilter.IncludeSystem && (file.Attributes & FileAttributes.System) == FileAttributes.System)
            {
                Logger.Verbose("Excluding file '" + file.FullName + "' because the specification doesn't allow system paths to be inventoried.");
                return false;
            }

            // "*.log;;*.txt" gives "*.log" and "*.txt". Spaces are not trimmed, so in "*.log;
            // *.txt" the second spec expects a leading space.
            string[] fileSpecs = fileFilter.FileSpec.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            string fileName = Path.GetFileName(file.FullName);
            foreach (var spec in fileSpecs)
            {
                // Convert the DOS-style wildcard to a regex pattern.
                string filePattern = "^" + Regex.Escape(spec).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                // For example, "*.lo?" becomes "^.*\.lo.$", which matches "app.log" but not
                // "app.logs" or "APP.LOG". The match is case-sensitive and anchored to the whole
                // name.
                if (Regex.IsMatch(fileName, filePattern))
                {
                    Logger.Verbose("Include file '" + file.FullName + "' because it matched file specification '" + spec + "'.");
                    return true;
                }
            }

            // No spec matched. A FileSpec made only of semicolons yields no specs and always ends
            // here.
            return false;
        }

        /// <summary>
        /// Both callers reach this only with a non-blank FilePath, so FilePath[0] has a character
        /// to read. FilePath works in one of three modes. A leading "(" makes it an unanchored
        /// regex matched against the full directory. Otherwise, with IncludeSubdirectories, it is a
        /// prefix on path boundaries. Otherwise the directory must equal it exactly.
        /// </summary>
        private static bool DoCommonDirectoryChecks(FileSpecificationFilterContract pathFilter, string directory)
        {
            // If the path starts with a "(", it's a regex directory match.
            if (pathFilter.FilePath[0] == '(')
            {
                // Use regex to match directory spec. If it matches, don't exclude the file...
                if (!Regex.IsMatch(directory, pathFilter.FilePath))
                {
                    Logger.Verbose("Excluding file " + directory + " because it didn't match regular expression file filter " + pathFilter.Name + ".");
                    return false;
                }
            }
            else if (pathFilter.IncludeSubdirectories)
            {
                // Both end in one separator here, so "/a/b" covers "/a/b" and "/a/b/c" but not "/a/bc"...
                if (!(directory + Path.DirectorySeparatorChar).StartsWith(pathFilter.FilePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                {
                    Logger.Verbose("Excluding file " + directory + " because of subdirectory mismatch " + pathFilter.FilePath + ".");
                    return false;
                }
            }
            else
            {
                // Only FilePath is trimmed, so "/data/logs/" equals the directory "/data/logs";
                // the comparison is case-sensitive.
                string fileDir = pathFilter.FilePath.TrimEnd(Path.DirectorySeparatorChar);
                // Since this isn't a sub-directory match, compare here...
                if (!directory.Equals(fileDir))
                {
                    Logger.Verbose("Excluding file " + directory + " because it didn't match file spec " + pathFilter.FileSpec + ".");
                    return false;
                }
            }

            return true;
        }
    }
}
