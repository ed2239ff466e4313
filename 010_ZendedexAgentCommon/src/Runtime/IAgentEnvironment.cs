/*
 * Supplies the agent's data and log folders; AgentEnvironment calls Initialize, then opens its log
 * in LogFileDirectory.
 */
using System.IO;

namespace Zendedex.Agent.Common.Runtime
{
    public interface IAgentEnvironment
    {
        DirectoryInfo ProgramDataDirectory { get; }

        DirectoryInfo LogFileDirectory { get; }

        void Initialize();

        void Shutdown();
    }
}
