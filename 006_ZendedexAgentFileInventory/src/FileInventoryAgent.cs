/*
 * Names the agent "FileInventoryAgent" and wraps the base class start and stop with log lines: the
 * start message comes after the base start work, and the stop message comes before the base stop
 * work.
 */
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Agents;

namespace Zendedex.Agent.FileInventory
{
    public sealed class FileInventoryAgent : AgentBase
    {
        #region Overridden properties

        public override string Name => "FileInventoryAgent";

        #endregion Overridden properties

        #region Overridden methods

        protected override void OnStart()
        {
            base.OnStart();
            Logger.Info("Starting File Inventory Agent...");
        }

        protected override void OnStop()
        {
            Logger.Info("File Inventory Agent stopping...");
            base.OnStop();
        }

        #endregion Overridden methods
    }
}
