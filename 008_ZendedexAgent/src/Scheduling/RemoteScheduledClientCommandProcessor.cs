/*
 * Runs the client command named by a remote scheduled client command contract, honouring the
 * caller's cancellation token. It is exported as the runner for that contract type, so
 * ScheduledItemProcessor resolves it whenever a scheduled item's inner contract has that runtime
 * type.
 */
using System;
using System.Threading;

using Elderen.Diagnostics;
using Elderen.Data.Contracts.Agent.ClientItems;

using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Commands;
using Zendedex.Agent.Common.Scheduling;
using Zendedex.Agent.Common.Runtime;
using Unity;

namespace Zendedex.Agent.Scheduling
{
    [Export(typeof(IScheduledItemContractRunner<RemoteScheduledClientCommandContract>))]
    public sealed class RemoteScheduledClientCommandProcessor : IScheduledItemContractRunner<RemoteScheduledClientCommandContract>
    {        
        /// <summary>
        /// ItemManager
        /// </summary>
        public IClientItemManager ClientItemManager { get; private set; }

        /// <summary>
        /// ClientCommandRunner
        /// </summary>
        public IPowershellCommandRunner ClientCommandRunner { get; private set; }

        /// <summary>
        /// Constructor.
        /// 
        /// Throws an ArgumentNullException if anything is null.
        /// </summary>
        [InjectionConstructor]
        public RemoteScheduledClientCommandProcessor(IClientItemManager clientItemManager, IPowershellCommandRunner clientCommandRunner)
        {
            ClientItemManager = clientItemManager ?? throw new ArgumentNullException(nameof(clientItemManager));
            ClientCommandRunner = clientCommandRunner ?? throw new ArgumentNullException(nameof(clientCommandRunner));
        }

        /// <summary>
        /// Runs the client command of a remote scheduled client command item.
        /// </summary>
        public void RunSchedule(object scheduledItemContract, CancellationToken cancellationToken)
        {
            // The cast throws InvalidCastException for any other contract type; the export under
            // this contract type is what makes the dispatcher pass only matching contracts.
            var itemContract = (RemoteScheduledClientCommandContract)scheduledItemContract;

            Logger.Info("Running client command {0} for scheduled item {1} ({2}).", 
                itemContract.ClientCommandId, itemContract.Name, itemContract.ItemId);

            // The name is fully qualified because inside this class the simple name
            // ClientCommandRunner binds to the property, not the static runner class; the command
            // id and input parameter values are passed through unchanged.
            Zendedex.Agent.Common.Commands.ClientCommandRunner.Run(itemContract.ClientCommandId, itemContract.InputParameterValues, cancellationToken);
        }
    }
}
