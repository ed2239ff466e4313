/*
 * Gives the macOS agent its fixed data and log directories. Initialize does nothing and Shutdown
 * only logs. Each property call returns a new DirectoryInfo, and neither directory is created
 * here.
 */
using System.IO;
using Elderen;
using Elderen.Diagnostics;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Mac
{
    [Export(typeof(IAgentEnvironment))]
    public sealed class MacAgentEnvironment : IAgentEnvironment
    {
        public DirectoryInfo ProgramDataDirectory =>
            new DirectoryInfo("/Library/Application Support/Zendedex/Agent/");

        public DirectoryInfo LogFileDirectory => new DirectoryInfo("/var/log/zendedex/");

        public void Initialize()
        {

        }

        public void Shutdown()
        {
            Logger.Info("Shutdown Mac Agent.");
        }

    }
}
