/*
 * Read-only upload settings: server address, watched directory, fragment size cap and file-lock
 * wait seconds.
 */
namespace Zendedex.Agent.Bits
{
    internal interface IBitsClientConfiguration
    {
        string ServerUrl { get; }
        string BaseBitsMonitoringDirectory { get; }
        uint MaximumFragmentSize { get; }
        uint SecondsToWaitForExclusiveFileAccess { get; }

    }
}
