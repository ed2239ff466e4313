/*
 * Mutable carrier for the outcome of updating one client item: its id, the result type and the
 * ClientItem. The parameterless constructor leaves ItemId as Guid.Empty and the other members at
 * their defaults.
 */
using System;
using Elderen.Data.Contracts.Agent.ClientItems;
using Zendedex.Agent.Common.ClientItems;

namespace Zendedex.Agent.Common.ServiceModel.Models
{
    public sealed class ClientItemUpdateResult
    {
        public Guid ItemId { get; set; }

        public ClientItemUpdateResultType ResultType { get; set; }

        public ClientItem ClientItem { get; set; }

        public ClientItemUpdateResult()
        {
        }

        public ClientItemUpdateResult(Guid itemId, ClientItemUpdateResultType resultType, ClientItem clientItem)
        {
            ItemId = itemId;
            ResultType = resultType;
            ClientItem = clientItem;
        }
    }
}
