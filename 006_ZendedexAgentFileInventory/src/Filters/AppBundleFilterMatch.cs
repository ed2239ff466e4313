/*
 * Decides whether a directory path passes an app-bundle filter. Contracts of another type and
 * paths that are not existing directories fail. Directories that are not application bundles pass
 * unchanged. A bundle is checked first by its folder name and location, then by eight values from
 * its property list. Each property-list value goes through MatchBundleAttribute against the
 * filter's expected value. The first mismatch is logged at verbose level and returns false; a
 * bundle only passes when every check passes.
 */
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.FileInventory.Filters;
using Elderen.Diagnostics;
using System;
using System.IO;
using System.Text.RegularExpressions;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.FileInventory.Utility;

namespace Zendedex.Agent.FileInventory.Filters
{
    /// <summary>
    /// Resolves file filters for App Bundle filters.
    /// </summary>
    [Export(typeof(IFileFilterMatch<AppBundleFilterContract>))]
    public class AppBundleFilterMatch : IFileFilterMatch<AppBundleFilterContract>
    {
        /// <summary>
        /// Returns if the given filter matches the given path. Determines if the plist metadata attributes passed match with the app bundle (if the app bundle exists).
        /// </summary>
        /// <param name="contract">The filter to check against.</param>
        /// <param name="path">The path to check.</param>
        /// <returns>True if the filter matches the path, false otherwise.</returns>
        public bool DoesFilterApply(FileFilterBaseContract contract, string path)
        {
            // A null contract throws, and so does an empty or whitespace-only path, which also
            // raises ArgumentNullException.
            if (contract == null)
            {
                throw new ArgumentNullException("contract");
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("path");
            }

            // A contract of any other filter type is not an error here; it simply does not match.
            var filter = contract as AppBundleFilterContract;
            if (filter == null)
            {
                return false;
            }

            // Plain files and paths that do not exist fail this filter.
            if (!Directory.Exists(path))
            {
                return false;
            }

            // A directory that is not an application bundle passes, so this filter only restricts
            // bundles and lets the directories around them through.
            if (!path.IsDirectoryApplicationBundle())
            {
                return true;
            }

            // The last path segment, extension included: "/Applications/Foo.app" gives "Foo.app",
            // which is compared case-sensitively.
            var bundleName = Path.GetFileName(path);

            // A blank BundleName puts no constraint on the folder name.
            if (!string.IsNullOrWhiteSpace(filter.BundleName) && !bundleName.Equals(filter.BundleName, StringComparison.Ordinal))
            {
                return false;
            }

            // For "/Applications/Foo.app" the parent is "/Applications".
            var parentDir = Path.GetDirectoryName(path);

            if (!string.IsNullOrWhiteSpace(filter.BundlePath))
            {
                // With BundlePathSubdir the bundle may sit anywhere below BundlePath; otherwise
                // its parent must equal BundlePath exactly. For example, with "/Applications" and
                // "/Applications/Utilities/Foo.app", the first passes but the second fails,
                // because the parent is "/Applications/Utilities". The exact comparison trims
                // nothing, so "/Applications/" does not equal the parent "/Applications".
                if (filter.BundlePathSubdir)
                {
                    // Both end in one separator here, so "/Apps" matches "/Apps/x.app" but not "/Apps2/x.app".
                    if (!(path + Path.DirectorySeparatorChar).StartsWith(filter.BundlePath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
                else if (!parentDir.Equals(filter.BundlePath, StringComparison.Ordinal))
                {
                    return false;
                }
            }    
            
            // A bundle whose property list cannot be obtained fails instead of being matched on
            // empty values.
            var plistMetadata = path.GetPropertyListForApplicationBundlePath();
            if (plistMetadata == null)
            {
                return false;
            }

            // string.Empty is passed as the fallback for each key, so a missing key reaches
            // MatchBundleAttribute as an empty value.
            var cfBundleIdentifier = plistMetadata.GetValueForKey("CFBundleIdentifier", string.Empty);
            var cfBundleName = plistMetadata.GetValueForKey("CFBundleName", string.Empty);
            var cfBundleVersion = plistMetadata.GetValueForKey("CFBundleVersion", string.Empty);
            var cfBundleShortVersionString = plistMetadata.GetValueForKey("CFBundleShortVersionString", string.Empty);
            var cfBundleExecutable = plistMetadata.GetValueForKey("CFBundleExecutable", string.Empty);
            var lsMinimumSystemVersion = plistMetadata.GetValueForKey("LSMinimumSystemVersion", string.Empty);
            var lsAppCategoryType = plistMetadata.GetValueForKey("LSApplicationCategoryType", string.Empty);
            var cfBundleGetInfoString = plistMetadata.GetValueForKey("CFBundleGetInfoString", string.Empty);

            // Checks run in a fixed order and the first mismatch returns; the order only decides
            // which mismatch gets logged.
            if (!MatchBundleAttribute(lsAppCategoryType, filter.InfoAppCategory))
            {
                Logger.Verbose($"Failed to match file '{path}' InfoAppCatgory '{lsAppCategoryType}' with required '{filter.InfoAppCategory}'.");
                return false;
            }
            if (!MatchBundleAttribute(cfBundleIdentifier, filter.InfoBundleIdentifier))
            {
                Logger.Verbose($"Failed to match file '{path}' InfoBundleIdentifier '{cfBundleIdentifier}' with required '{filter.InfoBundleIdentifier}'.");
                return false;
            }
            if (!MatchBundleAttribute(cfBundleName, filter.InfoBundleName))
            {
                Logger.Verbose($"Failed to match file '{path}' InfoBundleName '{cfBundleName}' with required '{filter.InfoBundleName}'.");
                return false;
            }
            if (!MatchBundleAttribute(cfBundleVersion, filter.InfoBundleVersion))
            {
                Logger.Verbose($"Failed to match file '{path}' InfoBundleVersion '{cfBundleVersion}' with required '{filter.InfoBundleVersion}'.");
                return false;
            }
            if (!MatchBundleAttribute(cfBundleShortVersionString, filter.InfoBundleVersionShort))
            {
                Logger.Verbose($"Failed to match file '{path}' InfoBundleVersionShort '{cfBundleShortVersionString}' with required '{filter.InfoBundleVersionShort}'.");
                return false;
            }
            if (!MatchBundleAttribute(cfBundleExecutable, filter.InfoExecutableFile))
            {
                Logger.Verbose($"Failed to match file '{path}' InfoExecutableFile '{cfBundleExecutable}' with required '{filter.InfoExecutableFile}'.");
                return false;
            }
            if (!MatchBundleAttribute(cfBundleGetInfoString, filter.InfoGetInfoString))
            {
                Logger.Verbose($"Failed to match file '{path}' InfoGetInfoString '{cfBundleGetInfoString}' with required '{filter.InfoGetInfoString}'.");
                return false;
            }
            if (!MatchBundleAttribute(lsMinimumSystemVersion, filter.InfoMinSysVersion))
            {
                Logger.Verbose($"Failed to match file '{path}' InfoMinSysVersion '{lsMinimumSystemVersion}' with required '{filter.InfoMinSysVersion}'.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares one bundle value against one expected value using the expected value's
        /// CompareBy option. A null expected value, or one with an empty Value, puts no constraint
        /// on the bundle value and returns true.
        /// </summary>
        private bool MatchBundleAttribute(string localValue, ComparableStringValue matchValue)
        {
            if (matchValue == null)
            {
                return true;
            }

            if (string.IsNullOrEmpty(matchValue.Value))
            {
                return true;
            }

            // Once a value is required, a blank bundle value fails even for DoesNotContain or
            // DoesNotEqual. For example, DoesNotEqual "X" against a missing key returns false.
            if (string.IsNullOrWhiteSpace(localValue)) // if they have something in matchValue but we couldn't find it
            {
                return false;
            }

            else
            {
                switch (matchValue.CompareBy)
                {
                    // Every option except IsPatternMatch compares ordinally, so case matters:
                    // "Foo" does not contain "foo".
                    case CompareOption.Contains:
                        return localValue.Contains(matchValue.Value);
                    case CompareOption.DoesNotContain:
                        return !localValue.Contains(matchValue.Value);
                    case CompareOption.EndsWith:
                        return localValue.EndsWith(matchValue.Value, StringComparison.Ordinal);
                    case CompareOption.Equals:
                        return localValue.Equals(matchValue.Value, StringComparison.Ordinal);
                    case CompareOption.DoesNotEqual:
                        return !localValue.Equals(matchValue.Value, StringComparison.Ordinal);
                    // The pattern is not anchored, so "1.2" also matches "11.23"; an invalid
                    // pattern makes Regex.IsMatch throw, and nothing here catches it.
                    case CompareOption.IsPatternMatch:
                        return Regex.IsMatch(localValue, matchValue.Value);
                    case CompareOption.StartsWith:
                        return localValue.StartsWith(matchValue.Value, StringComparison.Ordinal);
                    // An unrecognised option fails the attribute rather than ignoring it.
                    default:
                        Logger.Error($"Unknown CompareOption encountered: {matchValue.CompareBy}");
                        return false;
                }
            }
        }
    }
}
