namespace Zendedex.Agent.FileInventory.MachO
{
    /// <summary>Mach-O load command types (cmd field) the reader acts on.</summary>
    public enum MachLoadCommandType : uint
    {
        LC_SEGMENT_64 = 0x19,
        LC_CODE_SIGNATURE = 0x1D
    }
}
