/*
 * Plain data holder for collected operating system details, with settable properties only.
 */
namespace Zendedex.Agent.Common.Inventory
{
    public sealed class OSInfo
    {
        public string Caption { get; set; }

        public string KernelVersion { get; set; }

        public string Version { get; set; }

        public int BitCount { get; set; }
    }
}
