using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.TaskScheduler;

namespace Zendedex.Agent.Common.TaskScheduler
{
    /// <summary>Schedules that the operating system starts (boot, logon) rather than the service's timers.</summary>
    public interface IExternalLaunchScheduleManager
    {
        void ClearSchedules(RemoteScheduledClientCommandContract contract, string pattern = null);

        void ScheduleTrigger(RemoteScheduledClientCommandContract contract, Trigger trigger, string id);
    }
}
