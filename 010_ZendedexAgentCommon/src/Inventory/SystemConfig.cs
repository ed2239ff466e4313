/*
 * Plain data holder for the system's naming, domain and boot device, with settable properties
 * only.
 */
namespace Zendedex.Agent.Common.Inventory
{
    public sealed class SystemConfig
    {
        public string BootDevice { get; set; }

        public string HostName { get; set; }

        public string ComputerName { get; set; }

        public string DomainName { get; set; }

        public string Sid { get; set; }
    }
}
