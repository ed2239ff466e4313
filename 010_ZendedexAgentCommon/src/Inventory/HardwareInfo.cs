/*
 * Plain data holder for collected hardware facts; it has settable properties and no logic.
 */
using System;

namespace Zendedex.Agent.Common.Inventory
{
    public sealed class HardwareInfo
    {
        public Guid HardwareId { get; set; }

        public string ModelId { get; set; }

        public string ModelNumber { get; set; }

        public long PhysicalMemorySize { get; set; }

        public int ProcessorCount { get; set; }

        public string SerialNumber { get; set; }
    }
}
