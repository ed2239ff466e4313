/*
 * Carries one batch of update results keyed by item id, the shape the manager's update methods
 * return.
 */
using System;
using System.Collections.Generic;

namespace Zendedex.Agent.Common.ClientItems
{
    public sealed class ClientItemsUpdatedEventArgs : EventArgs
    {
        public ClientItemsUpdatedEventArgs(IReadOnlyDictionary<Guid, ClientItemUpdateResult> updates)
        {
            Updates = updates;
        }

        public IReadOnlyDictionary<Guid, ClientItemUpdateResult> Updates { get; }
    }
}
