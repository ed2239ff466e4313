using System;

namespace Zendedex.Agent.FileInventory.MachO
{
    /// <summary>
    /// Bits combine, so test them with HasFlag or a mask rather than by equality.
    /// </summary>
    [Flags]
    public enum MachHeaderFlags : UInt32
    {
        MH_NOUNDEFS = 0x1, // Safe for use as target of prebinding
        MH_INCRLINK = 0x2, // Output of incremental link
        MH_DYLDLINK = 0x4, // Input for dynamic link editor
        MH_BINDATLOAD = 0x8,   // Undefined references should be left to loader
        MH_PREBOUND = 0x10, // Dynamic undefined references have been prebound
        MH_SPLIT_SEGS = 0x20,  // File has partitioned text/data segments
        MH_LAZY_INIT = 0x40,   // Shledon library only, not used for anything
        MH_TWOLEVEL = 0x80,    // Use two level namespacing
        MH_FORCE_FLAT = 0x100,     // Force flat namespacing
        MH_NOMULTIDEFS = 0x200,    // Library has no multiply defined symbols
        MH_NOFIXPREBINDING = 0x400,    // Do not notify prebinding agent about this executable
        MH_PREBINDABLE = 0x800,    // Safe to rerun static link editor against it to fix bad prebinding
        MH_ALLMODSBOUND = 0x1000,  // Indicates everything that it depends on [bound into this file] is bound too
        MH_SUBSECTIONS_VIA_SYMBOLS = 0x2000,   // Safe to divide up sections to use multiple segments for layout
        MH_CANONICAL = 0x4000, // Unused
        MH_WEAK_DEFINES = 0x8000,  // Dyldlink should not fail because missing weak definitions
        MH_BINDS_TO_WEAK = 0x10000,    // Unused
        MH_ALLOW_STACK_EXECUTION = 0x20000,    // Allows the stack enforcement while loading dylibs
        MH_ROOT_SAFE = 0x40000,    // AMFI check that binary is allowed to load dylibs
        MH_SETUID_SAFE = 0x80000,  // AMFI check that binary is allowed to load dylibs
        MH_NO_REEXPORTED_DYLIBS = 0x100000,    // Do not do transitive link of dylibs loaded by this dylib
        MH_PIE = 0x200000, // When MH_ROOT_SAFE or MH_SETUID_SAFE is set, only load dylibs with MH_PIE
        MH_DEAD_STRIPPABLE_DYLIB = 0x400000,   // Indicates that symbols and sections with no incoming references can be stripped by strip(1)
        MH_HAS_TLV_DESCRIPTORS = 0x800000, // Indicates there are Thread Local Storage descriptors and need to be processed by dyld
        MH_NO_HEAP_EXECUTION = 0x1000000,  // Enforces no exceution from heap
        MH_APP_EXTENSION_SAFE = 0x2000000, // Tells the linker the target is a safe-ext dylib and cannot link non-safe-ext dylibs
    }
}
