/*
 * Runs the schedule of one client item contract, with a token for cancelling the run.
 */
using System.Threading;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Agent.Common.Scheduling
{
    public interface IScheduledItemRunner
    {
        void RunSchedule(IClientItemContract contract, CancellationToken cancellationToken);
    }
}
