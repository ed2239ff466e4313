/*
 * The outcome of updating one client item: its id, the kind of result and, where there is one, the
 * item.
 */
using System;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Zendedex.Agent.Common.ClientItems
{
    public sealed class ClientItemUpdateResult
    {
        /// <summary>
        /// Leaves ClientItem null, for results that have no item to carry.
        /// </summary>
        public ClientItemUpdateResult(Guid itemId, ClientItemUpdateResultType resultType) : this(itemId, resultType, null) { }

        public ClientItemUpdateResult(Guid itemId, ClientItemUpdateResultType resultType, ClientItem clientItem)
        {
            ItemId = itemId;
            ResultType = resultType;
            ClientItem = clientItem;
        }

        public Guid ItemId { get; }

        public ClientItemUpdateResultType ResultType { get; }

        public ClientItem ClientItem { get; }
    }
}
