/*
 * Updates or removes the schedules kept for one remote scheduled client command contract.
 */
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Agent.Common.TaskScheduler
{
    public interface IScheduleManager
    {
        void UpdateSchedules(RemoteScheduledClientCommandContract contract);

        void RemoveSchedules(RemoteScheduledClientCommandContract contract);
    }
}
