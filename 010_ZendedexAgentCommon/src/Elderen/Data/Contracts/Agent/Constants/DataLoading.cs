using System;

namespace Elderen.Data.Contracts.Agent.Constants
{
    /// <summary>
    /// Target ids of events: which server-side loading an event's data goes to.
    /// </summary>
    public static class DataLoading
    {
        public static readonly Guid Default = new Guid("32aed60a-f7e0-4760-8bdc-704e1ef01cd9");

        /// <summary>Inventory events of resource discovery (Invoke-ResourceDiscovery).</summary>
        public static readonly Guid ResourceDiscovery = new Guid("2609ba61-1cc0-4d69-b385-830d800b9336");

        /// <summary>Application-control action and justification events.</summary>
        public static readonly Guid AcsDefaultId = new Guid("0cc8946f-8c2a-473e-bcab-2658621439b6");
    }
}
