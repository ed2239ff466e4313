/*
 * Marker interface; InstalledClientCommandRunner is exported under it too.
 */
namespace Zendedex.Agent.Common.Commands
{
    public interface IPowershellCommandRunner
    {
    }
}
