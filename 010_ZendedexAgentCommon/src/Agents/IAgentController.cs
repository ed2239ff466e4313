/*
 * The agent's registration state and the call that registers it; Registered passes
 * RegisteredEventArgs, which carries no data.
 */
using System;

namespace Zendedex.Agent.Common.Agents
{
    public interface IAgentController
    {
        bool IsRegistered { get; }

        event EventHandler<RegisteredEventArgs> Registered;

        void Register();
    }

    public sealed class RegisteredEventArgs : EventArgs
    {
    }
}
