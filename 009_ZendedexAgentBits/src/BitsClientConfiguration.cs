/*
 * Settings holder that BitsAgent fills: upload URL, folder root, fragment size and
 * exclusive-access wait.
 */
namespace Zendedex.Agent.Bits
{
    internal class BitsClientConfiguration : IBitsClientConfiguration
    {
        /// <summary>
        /// Must end in "/" so that the file name is appended by BitsFileUploader's Uri combine.
        /// </summary>
        public string ServerUrl { get; set; }
        public string BaseBitsMonitoringDirectory { get; set; }
        public uint MaximumFragmentSize { get; set; }
        public uint SecondsToWaitForExclusiveFileAccess { get; set; }
    }
}
