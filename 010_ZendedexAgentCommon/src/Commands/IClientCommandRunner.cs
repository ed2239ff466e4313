/*
 * Runs a client command by id on input parameters and returns its output parameters.
 */
using System;
using System.Threading;
using Elderen.Parameters;

namespace Zendedex.Agent.Common.Commands
{
    public interface IClientCommandRunner
    {
        ParameterValueCollection Run(Guid commandId, ParameterValueCollection input, CancellationToken cancellationToken);
    }
}
