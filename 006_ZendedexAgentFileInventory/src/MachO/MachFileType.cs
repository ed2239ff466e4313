using System;

namespace Zendedex.Agent.FileInventory.MachO
{
    public enum MachFileType : UInt32
    {
        MH_OBJECT = 0x1, // Object file
        MH_EXECUTE = 0x2, // Executable file
        MH_FVMLIB = 0x3, // Fixed VM shared library file
        MH_CORE = 0x4, // Core file
        MH_PRELOAD = 0x5, // Preloaded executable file
        MH_DYLIB = 0x6, // Dynamically bound shared library
        MH_DYLINKER = 0x7, // Dynamic link editor
        MH_BUNDLE = 0x8, // Dynamically bound bundle file
        MH_DYLIB_STUB = 0x9, // Shared library stub for static linking only, no section contents
        MH_DSYM = 0xa, // Companion file with only debug sections
        MH_KEXT_BUNDLE = 0xb, // x86_64 kexts
    }
}
