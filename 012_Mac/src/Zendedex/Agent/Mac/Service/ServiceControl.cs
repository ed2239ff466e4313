/*
 * Starts and stops the agent by loading or unloading its launchd property list through launchctl.
 * Each call waits up to 10000 ms and ignores the result of Script.Run.
 */
using System.Threading;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Service;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Mac.Service
{
    [Export(typeof(IServiceControl))]
    public sealed class ServiceControl : IServiceControl
    {
        public void Start()
        {
            Script.Run("launchctl load /Library/LaunchDaemons/com.zendedex.agent.plist", 10000, CancellationToken.None);
        }

        public void Stop()
        {
            Script.Run("launchctl unload /Library/LaunchDaemons/com.zendedex.agent.plist", 10000,
                CancellationToken.None);
        }
    }
}
