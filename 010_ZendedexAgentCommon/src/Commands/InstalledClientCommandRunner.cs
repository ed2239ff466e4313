/*
 * Runs a client command item by finding the installed class that carries the item's verb and noun
 * and calling its Run. The item is fetched from the client-item manager, and its contract names
 * the command; the class is found by scanning installed types for ClientCommandAttribute. Each
 * failure, whether unknown item, wrong item kind or no matching class, throws
 * InvalidOperationException before anything runs.
 */
using System;
using System.Reflection;
using System.Threading;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Diagnostics;
using Elderen.Parameters;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Common.Commands
{
    /// <summary>
    /// Runs a client command item: the installed class whose <see cref="ClientCommandAttribute"/>
    /// has the verb and noun of the item's <see cref="ClientCommandContract"/>.
    /// </summary>
    [Export(typeof(IClientCommandRunner))]
    [Export(typeof(IPowershellCommandRunner))]
    public sealed class InstalledClientCommandRunner : IClientCommandRunner, IPowershellCommandRunner
    {
        private readonly IClientItemManager _clientItemManager;

        public InstalledClientCommandRunner(IClientItemManager clientItemManager)
        {
            _clientItemManager = clientItemManager;
        }

        public ParameterValueCollection Run(Guid commandId, ParameterValueCollection input, CancellationToken cancellationToken)
        {
            // UpdateMissingOnly lets the manager fetch the item when it is not held locally; null
            // still means unknown.
            var item = _clientItemManager.GetItem(commandId, ItemUpdateMode.UpdateMissingOnly)
                ?? throw new InvalidOperationException($"The client command {commandId} is not known.");
            var contract = item.InnerContract as ClientCommandContract
                ?? throw new InvalidOperationException($"The client item {commandId} is not a client command.");

            Type commandType = null;
            // Scans every installed type, without stopping at a match.
            AgentEnvironment.ForEachInstalledType(false, type =>
            {
                var attribute = type.GetCustomAttribute<ClientCommandAttribute>();
                // Verb and noun compare ignoring case, and the type must implement IClientCommand;
                // when several types match, the last one enumerated is used.
                if (attribute != null && typeof(IClientCommand).IsAssignableFrom(type)
                    && string.Equals(attribute.VerbName, contract.VerbName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(attribute.NounName, contract.NounName, StringComparison.OrdinalIgnoreCase))
                    commandType = type;
            });
            if (commandType == null)
                throw new InvalidOperationException($"No installed client command is named \"{contract.VerbName}-{contract.NounName}\".");

            Logger.Info("Running client command \"{0}-{1}\" ({2}).", contract.VerbName, contract.NounName, commandId);
            // A new instance per run through the parameterless constructor, so no state carries
            // over between runs.
            var command = (IClientCommand)Activator.CreateInstance(commandType);
            // A null input becomes an empty collection, so commands never receive null parameters.
            return command.Run(input ?? new ParameterValueCollection(), cancellationToken);
        }
    }
}
