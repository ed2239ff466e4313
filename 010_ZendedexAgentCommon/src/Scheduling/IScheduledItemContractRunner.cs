using System.Threading;

namespace Zendedex.Agent.Common.Scheduling
{
    public interface IScheduledItemContractRunner
    {
        void RunSchedule(object scheduledItemContract, CancellationToken cancellationToken);
    }

    /// <summary>Runs the scheduled items whose contract is a <typeparamref name="TContract"/>.</summary>
    public interface IScheduledItemContractRunner<TContract> : IScheduledItemContractRunner
    {
    }
}
