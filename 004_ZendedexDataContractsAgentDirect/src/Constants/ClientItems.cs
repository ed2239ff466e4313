/*
 * Each client-item identifier exists as a const string, usable in attributes and switch labels,
 * and as a Guid parsed from that same string.
 */
namespace Zendedex.Data.Contracts.Agent.DirectoryServices.Constants {
    using System;

    public static class ClientItems {
        public const string DirectoryServicesDomainSyncSubCategoryIdString = "9691807d-7ae1-4ebf-bc84-a9285b31984c";
        public const string DirectoryServicesDomainSyncClientIdString = "508193b3-f17e-4da7-aacb-35c14f890d0b";

        /// <summary>
        /// Parsing the const keeps both forms identical; a malformed string would throw during type
        /// initialization.
        /// </summary>
        public static readonly Guid DirectoryServicesDomainSyncSubCategoryId = new Guid(DirectoryServicesDomainSyncSubCategoryIdString);
        public static readonly Guid DirectoryServicesDomainSyncClientId = new Guid(DirectoryServicesDomainSyncClientIdString);
    }
}
