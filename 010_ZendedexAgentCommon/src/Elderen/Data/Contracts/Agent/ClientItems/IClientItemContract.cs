using System;

namespace Elderen.Data.Contracts.Agent.ClientItems
{
    /// <summary>
    /// The object a client item's XML holds (a policy, a command, a filter, ...).
    /// </summary>
    public interface IClientItemContract
    {
        Guid ItemId { get; }

        string Name { get; }
    }
}
