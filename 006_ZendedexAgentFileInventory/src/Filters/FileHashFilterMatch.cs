using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.FileInventory.Filters;
using System;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.FileInventory.Filters
{
    /// <summary>
    /// Resolves file filters that can match file hashes.
    /// </summary>
    [Export(typeof(IFileFilterMatch<FileHashFilterContract>))]
    public sealed class FileHashFilterMatch : IFileFilterMatch<FileHashFilterContract>
    {
        /// <summary>
        /// Determines if this filter applies to the given file path.
        /// </summary>
        /// <param name="contract"></param>
        /// <param name="path"></param>
        /// <returns>True if the file matches the hash, false otherwise.</returns>
        public bool DoesFilterApply(FileFilterBaseContract contract, string path)
        {
            if (contract == null)
            {
                throw new ArgumentNullException("contract");
            }
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentNullException("path");
            }

            // A wrong contract type throws here, where AppBundleFilterMatch returns false.
            if (!(contract is FileHashFilterContract))
            {
                throw new ArgumentException("Contract is not of type FileHashFilterContract.");
            }

            // A hash filter never matches any path at present.
            return false;
        }
    }
}
