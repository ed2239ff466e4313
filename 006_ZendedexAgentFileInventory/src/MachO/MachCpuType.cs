/*
 * Mach-O CPU type codes. CPU_ARCH_ABI64 is a flag combined with a base type, so CPU_TYPE_X86 |
 * CPU_ARCH_ABI64 = 0x01000007, a value with no named member.
 */
using System;

namespace Zendedex.Agent.FileInventory.MachO
{
    public enum MachCpuType : UInt32
    {
        CPU_TYPE_ANY = 0xffffffff,
        CPU_TYPE_VAX = 1,
        CPU_TYPE_MC680x0 = 6,
        CPU_TYPE_X86 = 7,
        CPU_TYPE_MC98000 = 10,
        CPU_TYPE_HPPA = 11,
        CPU_TYPE_ARM = 12,
        CPU_TYPE_MC88000 = 13,
        CPU_TYPE_SPARC = 14,
        CPU_TYPE_I860 = 15,    
        CPU_TYPE_POWERPC = 18,
        CPU_ARCH_ABI64 = 0x01000000,
        CPU_ARCH_MASK = 0xff000000,   
    }
}
