using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Agent.FileInventory.Filters
{
    /// <summary>The matcher of one filter contract type; registered under this interface.</summary>
    internal interface IFileFilterMatch<TContract> : IFileFilterMatch where TContract : FileFilterBaseContract
    {
    }
}
