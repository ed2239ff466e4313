using Zendedex.Agent.Common.Events;

namespace Zendedex.Agent.FileInventory.ResourceDiscovery
{
    /// <summary>Adds what it finds in one file to the file's resource in an inventory event.</summary>
    public interface IInventor
    {
        /// <returns>True when it added something.</returns>
        bool InventoryFile(string filePath, ResourceInventory resource);
    }
}
