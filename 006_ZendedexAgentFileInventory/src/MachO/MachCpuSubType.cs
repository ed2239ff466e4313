/*
 * Mach-O CPU subtype codes, typed as UInt32 so a raw header field can be cast straight in. Values
 * repeat across processor families: 3, for instance, is VAX750, MC68030_ONLY, X86_ALL, X86_64_ALL,
 * I386_ALL, 386, MIPS_R2800 and POWERPC_603. A subtype therefore means something only together
 * with its CPU type.
 */
using System;

namespace Zendedex.Agent.FileInventory.MachO
{
    /// <summary>
    /// Because values repeat, Enum.GetName or ToString on a raw value may return a name from
    /// another family. Equality compares values too, so CPU_SUBTYPE_X86_ALL ==
    /// CPU_SUBTYPE_POWERPC_603 is true.
    /// </summary>
    public enum MachCpuSubType : UInt32
    {
        /// <summary>
        /// Every bit is set, including those under CPU_SUBTYPE_MASK. Masking this value leaves
        /// 0xff000000, so it has to be compared before any masking.
        /// </summary>
        CPU_SUBTYPE_MULTIPLE = 0xffffffff,
        CPU_SUBTYPE_LITTLE_ENDIAN = 0,
        CPU_SUBTYPE_BIG_ENDIAN = 1,
        CPU_SUBTYPE_VAX_ALL = 0,
        CPU_SUBTYPE_VAX780 = 1,
        CPU_SUBTYPE_VAX785 = 2,
        CPU_SUBTYPE_VAX750 = 3,
        CPU_SUBTYPE_VAX730 = 4,
        CPU_SUBTYPE_UVAXI = 5,
        CPU_SUBTYPE_UVAXII = 6,
        CPU_SUBTYPE_VAX8200 = 7,
        CPU_SUBTYPE_VAX8500 = 8,
        CPU_SUBTYPE_VAX8600 = 9,
        CPU_SUBTYPE_VAX8650 = 10,
        CPU_SUBTYPE_VAX8800 = 11,
        CPU_SUBTYPE_UVAXIII = 12,
        CPU_SUBTYPE_MC680x0_ALL = 1,
        CPU_SUBTYPE_MC68030 = 1, /* compat */
        CPU_SUBTYPE_MC68040 = 2,
        CPU_SUBTYPE_MC68030_ONLY = 3,
        CPU_SUBTYPE_X86_ALL = 3,
        CPU_SUBTYPE_X86_64_ALL = 3,
        CPU_SUBTYPE_X86_ARCH1 = 4,
        CPU_SUBTYPE_X86_64_H = 8,
        CPU_SUBTYPE_I386_ALL = 3,
        CPU_SUBTYPE_386 = 3,
        CPU_SUBTYPE_486 = 4,
        CPU_SUBTYPE_486SX = 0x84,
        CPU_SUBTYPE_586 = 5,
        CPU_SUBTYPE_PENT = 5,
        CPU_SUBTYPE_PENTPRO = 0x16,
        CPU_SUBTYPE_PENTII_M3 = 0x36,
        CPU_SUBTYPE_PENTII_M5 = 0x56,
        CPU_SUBTYPE_CELERON = 0x67,
        CPU_SUBTYPE_CELERON_MOBILE = 0x77,
        CPU_SUBTYPE_PENTIUM_3 = 8,
        CPU_SUBTYPE_PENTIUM_3_M = 0x18,
        CPU_SUBTYPE_PENTIUM_3_XEON = 0x28,
        CPU_SUBTYPE_PENTIUM_M = 9,
        CPU_SUBTYPE_PENTIUM_4 = 10,
        CPU_SUBTYPE_PENTIUM_4_M = 0x1a,
        CPU_SUBTYPE_ITANIUM = 11,
        CPU_SUBTYPE_ITANIUM_2 = 0x1b,
        CPU_SUBTYPE_XEON = 12,
        CPU_SUBTYPE_XEON_MP = 0x1c,
        CPU_SUBTYPE_MIPS_ALL = 0,
        CPU_SUBTYPE_MIPS_R2300 = 1,
        CPU_SUBTYPE_MIPS_R2600 = 2,
        CPU_SUBTYPE_MIPS_R2800 = 3,
        CPU_SUBTYPE_MIPS_R2000a = 4, /* pmax */ 
        CPU_SUBTYPE_MIPS_R2000 = 5,
        CPU_SUBTYPE_MIPS_R3000a = 6, /* 3max */ 
        CPU_SUBTYPE_MIPS_R3000 = 7,
        CPU_SUBTYPE_MC98000_ALL = 0,
        CPU_SUBTYPE_MC98601 = 1,
        CPU_SUBTYPE_HPPA_ALL = 0,
        CPU_SUBTYPE_HPPA_7100 = 0, // compat
        CPU_SUBTYPE_HPPA_7100LC = 1,
        CPU_SUBTYPE_MC88000_ALL = 0,
        CPU_SUBTYPE_MC88100 = 1,
        CPU_SUBTYPE_MC88110 = 2,
        CPU_SUBTYPE_SPARC_ALL = 0,
        CPU_SUBTYPE_I860_ALL = 0,
        CPU_SUBTYPE_I860_860 = 1,
        CPU_SUBTYPE_POWERPC_ALL = 0,
        CPU_SUBTYPE_POWERPC_601 = 1,
        CPU_SUBTYPE_POWERPC_602 = 2,
        CPU_SUBTYPE_POWERPC_603 = 3,
        CPU_SUBTYPE_POWERPC_603e = 4,
        CPU_SUBTYPE_POWERPC_603ev = 5,
        CPU_SUBTYPE_POWERPC_604 = 6,
        CPU_SUBTYPE_POWERPC_604e = 7,
        CPU_SUBTYPE_POWERPC_620 = 8,
        CPU_SUBTYPE_POWERPC_750 = 9,
        CPU_SUBTYPE_POWERPC_7400 = 10,
        CPU_SUBTYPE_POWERPC_7450 = 11,
        CPU_SUBTYPE_POWERPC_970 = 100,
        CPU_SUBTYPE_ARM_ALL = 0,
        CPU_SUBTYPE_ARM_V4T = 5,
        CPU_SUBTYPE_ARM_V6 = 6,
        CPU_SUBTYPE_ARM_V5TEJ = 7,
        CPU_SUBTYPE_ARM_XSCALE = 8,
        CPU_SUBTYPE_ARM_V7 = 9,
        CPU_SUBTYPE_ARM_V7F = 10, // Cortex A9
        CPU_SUBTYPE_ARM_V7S = 11, // Swift
        CPU_SUBTYPE_ARM_V7K = 12,
        CPU_SUBTYPE_ARM_V6M = 14, // /* Not meant to be run under xnu */
        CPU_SUBTYPE_ARM_V7M = 15, // /* Not meant to be run under xnu */
        CPU_SUBTYPE_ARM_V7EM = 16, // /* Not meant to be run under xnu */
        /// <summary>
        /// Listed after 14 to 16, but declaration order has no effect on the values.
        /// </summary>
        CPU_SUBTYPE_ARM_V8 = 13,
        CPU_SUBTYPE_ARM64_ALL = 0,
        CPU_SUBTYPE_ARM64_V8 = 1,
        /// <summary>
        /// Selects the top byte of capability bits. Clearing them with value &amp;
        /// ~CPU_SUBTYPE_MASK leaves the family number, so 0x80000003 gives 3.
        /// </summary>
        CPU_SUBTYPE_MASK = 0xff000000,
        /// <summary>
        /// Lies inside CPU_SUBTYPE_MASK, so it is a flag tested with &amp; rather than a subtype on
        /// its own.
        /// </summary>
        CPU_SUBTYPE_LIB64 = 0x80000000, 
    }
}
