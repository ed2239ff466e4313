using System;

namespace Elderen.Data.Contracts.Agent.Constants
{
    /// <summary>
    /// Ids of the keys the server finds or creates resources by (resourceTypeKey guid).
    /// </summary>
    public static class ResourceTypeKeys
    {
        /// <summary>Attributes AlgorithmGuid and Hash.</summary>
        public static readonly Guid Hash = new Guid("f846f5f9-ffca-41ab-8a88-2db29ce9c605");

        /// <summary>Attribute SID.</summary>
        public static readonly Guid GlobalAccountDetails_Sid = new Guid("408c42d3-75b8-49cc-9192-5a6f53494dfe");

        /// <summary>Attributes AccountDomain (the agent id for local accounts) and Rid.</summary>
        public static readonly Guid GlobalAccountDetails_DomainRid = new Guid("6deb4005-4076-43f3-86e1-39c7224c60dd");

        /// <summary>Attributes UserId and UserIdDomain.</summary>
        public static readonly Guid GlobalWindowsUsers_UserIdDomain_Keyed = new Guid("2b8bc09b-41e9-4c71-9d15-fb9c198f03b8");
    }
}
