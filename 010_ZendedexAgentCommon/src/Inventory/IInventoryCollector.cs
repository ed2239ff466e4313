/*
 * Contract for a collector that gathers one kind of inventory data.
 */
namespace Zendedex.Agent.Common.Inventory
{
    public interface IInventoryCollector<T>
    {
        T Collect();
    }
}
