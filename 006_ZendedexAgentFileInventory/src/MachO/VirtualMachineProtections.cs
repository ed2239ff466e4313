using System;

namespace Zendedex.Agent.FileInventory.MachO
{
    /// <summary>Memory protection of a segment (vm_prot_t).</summary>
    [Flags]
    public enum VirtualMachineProtections : uint
    {
        None = 0,
        Read = 1,
        Write = 2,
        Execute = 4
    }
}
