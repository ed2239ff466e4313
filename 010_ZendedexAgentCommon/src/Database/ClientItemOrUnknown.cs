/*
 * Pairs an item id with a ClientItem and a ClientItemUnknown. Nothing here stops both, or neither,
 * from being set.
 */
using Zendedex.Agent.Common.Database.Model;

namespace Zendedex.Agent.Common.Database
{
    public sealed class ClientItemOrUnknown
    {
        public System.Guid ItemId { get; set; }
        public ClientItem ClientItem { get; set; }
        public ClientItemUnknown ClientItemUnknown { get; set; }
    }
}
