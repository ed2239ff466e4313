using System;
using System.Collections.Generic;
using Elderen;
using Elderen.Data.Contracts.Agent.ClientItems;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Common.ClientItems
{
    /// <summary>Reaches the registered <see cref="IClientItemManager"/>.</summary>
    public static class ClientItemManager
    {
        public static EventManager<ClientItemsUpdatedEventArgs> ClientItemsUpdated => Current.ClientItemsUpdated;

        public static IReadOnlyDictionary<Guid, ClientItem> ApplicablePolicies => Current.ApplicablePolicies;

        public static IReadOnlySet<Guid> RegisterInterest(IEnumerable<Guid> itemIdsOfInterest) => Current.RegisterInterest(itemIdsOfInterest);

        public static IReadOnlyDictionary<Guid, ClientItem> GetItems(IEnumerable<Guid> itemIds, ItemUpdateMode mode) => Current.GetItems(itemIds, mode);

        public static IReadOnlyDictionary<Guid, ClientItem> GetItemsByType(Guid? typeId) => Current.GetItemsByType(typeId);

        private static IClientItemManager Current => ServiceLocation.Resolve<IClientItemManager>();
    }
}
