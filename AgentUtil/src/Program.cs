using System;
using Elderen;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.TaskScheduler;

namespace Zendedex.Agent.Util
{
    /// <summary>
    /// The program that the launchd jobs of boot and logon triggers run
    /// (<c>AgentUtil -scheduleId &lt;id&gt; -recordRun true</c>): asks the running agent service,
    /// through its local web API, to run that schedule.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Guid scheduleId = Guid.Empty;
            bool recordRun = false;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "-scheduleId") Guid.TryParse(args[i + 1], out scheduleId);
                else if (args[i] == "-recordRun") bool.TryParse(args[i + 1], out recordRun);
            }
            if (scheduleId == Guid.Empty)
            {
                Console.WriteLine("Usage: AgentUtil -scheduleId <schedule id> [-recordRun true|false]");
                return 1;
            }

            AgentEnvironment.Initialize(false, "agentutil");
            try
            {
                ServiceLocation.Resolve<IScheduleProcessor>().ProcessScheduleDue(scheduleId, recordRun);
                Logger.Info("Asked the agent service to run schedule {0}.", scheduleId);
                return 0;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error asking the agent service to run schedule {0}.", scheduleId);
                return 1;
            }
            finally
            {
                AgentEnvironment.Shutdown();
            }
        }
    }
}
