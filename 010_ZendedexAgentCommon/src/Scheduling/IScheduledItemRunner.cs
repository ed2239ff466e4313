using System;
using System.Threading;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Agent.Common.Scheduling
{
    public interface IScheduledItemRunner
    {
        void RunSchedule(Guid itemId, CancellationToken cancellationToken);

        void RunSchedule(IClientItemContract contract, CancellationToken cancellationToken);
    }
}
