using System.Threading;
using Elderen.Parameters;

namespace Zendedex.Agent.Common.Commands
{
    /// <summary>A command class marked with <see cref="ClientCommandAttribute"/>.</summary>
    public interface IClientCommand
    {
        ParameterValueCollection Run(ParameterValueCollection inputParameters, CancellationToken cancellationToken);
    }
}
