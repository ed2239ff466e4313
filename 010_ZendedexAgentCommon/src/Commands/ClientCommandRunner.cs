/*
 * Static entry point that runs a command by item id. It hands the input parameters and the
 * cancellation token to the IClientCommandRunner exposed as Current and returns that runner's
 * output parameters.
 */
using System;
using System.Threading;
using Elderen.Parameters;

namespace Zendedex.Agent.Common.Commands
{
    public sealed class ClientCommandRunner : ResolvedBase<IClientCommandRunner>
    {
        public static ParameterValueCollection Run(Guid commandItemId, ParameterValueCollection inputParameterValues, CancellationToken cancellationToken)
        {
            return Current.Run(commandItemId, inputParameterValues, cancellationToken);
        }
    }
}
