using System;

namespace Elderen.Data.Contracts.Agent.Constants
{
    /// <summary>
    /// Resource type ids of inventoried resources (resourceTypeGuid in inventory events).
    /// </summary>
    public static class ResourceTypes
    {
        public static readonly Guid Computer = new Guid("90f0844d-dc03-471e-9e06-20f01543ccaf");

        public static readonly Guid File = new Guid("1fdf0c10-e10d-4c19-9d0c-b837ba27dd1c");

        public static readonly Guid LocalUser = new Guid("3bd56f90-a520-43ae-85ba-175d54e37a77");

        public static readonly Guid LocalUserGroup = new Guid("93a3cd9b-9cf6-48bb-aa6b-55a9ac2715b7");

        /// <summary>A principal known by SID alone (e.g. S-1-5-18).</summary>
        public static readonly Guid WellKnownPrincipal = new Guid("e38858ab-b8eb-48c3-9444-eaef83a83f87");

        /// <summary>A user account resolved from a SID.</summary>
        public static readonly Guid User = new Guid("94be7026-ed18-4d69-88f6-6455ca27088d");
    }
}
