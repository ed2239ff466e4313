using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Agent.FileInventory.Filters
{
    /// <summary>
    /// Decides whether a filter contract applies to a given path.
    /// </summary>
    internal interface IFileFilterMatch
    {
        /// <summary>
        /// Matches the passed in Filter Contract to a system path.
        /// </summary>
        /// <param name="contract">The Filter Contract.</param>
        /// <param name="path">The System Path.</param>
        /// <returns>True if the Filter applies to the system path.</returns>
        bool DoesFilterApply(FileFilterBaseContract contract, string path);
    }
}
