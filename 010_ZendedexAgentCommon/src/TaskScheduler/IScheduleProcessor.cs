/*
 * Handles a schedule that has come due, given either by its Guid id or by its contract.
 */
using System;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Agent.Common.TaskScheduler
{
    public interface IScheduleProcessor
    {
        void ProcessScheduleDue(Guid scheduleId, bool recordRun);

        void ProcessScheduleDue(RemoteScheduledClientCommandContract contract, bool recordRun);
    }
}
