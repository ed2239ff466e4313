/*
 * Runs a scheduled client item by dispatching its contract to a runner chosen by the contract's
 * runtime type. The Guid entry point resolves the client item manager, loads the item's current
 * state and passes its inner contract on. The contract entry point closes the generic runner
 * interface over contract.GetType() and resolves that runner from the Unity container.
 */
using System;
using System.Threading;

using Elderen;
using Elderen.Diagnostics;
using Elderen.Data.Contracts.Agent.ClientItems;

using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Scheduling;

using Unity;

namespace Zendedex.Agent.Scheduling
{
    [Export(typeof(IScheduledItemRunner))]
    public class ScheduledItemProcessor : IScheduledItemRunner
    {
        public ScheduledItemProcessor()
        {
        }

        public void RunSchedule(Guid itemId, CancellationToken cancellationToken)
        {
            var clientItemManager = ServiceLocation.Resolve<IClientItemManager>();
            RunSchedule(itemId, clientItemManager, cancellationToken);
        }

        /// <summary>
        /// Call the relevant runner depending on the underlying type of client item the contract is for.
        /// </summary>
        public void RunSchedule(IClientItemContract contract, CancellationToken cancellationToken)
        {            
            Logger.Info("Running scheduled item \"{0}\", ({1})", contract.Name, contract.ItemId);
            // Example: a RemoteScheduledClientCommandContract yields
            // IScheduledItemContractRunner<RemoteScheduledClientCommandContract>, which
            // RemoteScheduledClientCommandProcessor is exported as; a contract type with no
            // registered runner makes the Resolve call below fail.
            var runnerType = typeof(IScheduledItemContractRunner<>).MakeGenericType(contract.GetType());
            Logger.Verbose("Resolving type \"{0}\" to process schedule \"{1}\".", runnerType.FullName, contract.ItemId);
            var itemRunner = (IScheduledItemContractRunner)ServiceLocation.DefaultUnityContainer.Resolve(runnerType);
            itemRunner.RunSchedule(contract, cancellationToken);
        }

        private void RunSchedule(Guid itemId, IClientItemManager clientItemManager, CancellationToken cancellationToken)
        {
            var item = clientItemManager.GetItem(itemId, ItemUpdateMode.CurrentStateOnly);
            // A missing item becomes an ArgumentException naming the id, rather than a null
            // dereference on the next line.
            if (null == item)
                throw new ArgumentException(string.Format("Unable to find requested schedule item \"{0}\"", itemId));

            RunSchedule(item.InnerContract, cancellationToken);
        }
    }
}
