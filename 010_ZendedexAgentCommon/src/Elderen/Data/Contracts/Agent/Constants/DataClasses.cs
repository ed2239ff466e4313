using System;

namespace Elderen.Data.Contracts.Agent.Constants
{
    /// <summary>
    /// Ids of the data classes (tables) of inventory event rows.
    /// </summary>
    public static class DataClasses
    {
        /// <summary>c1 agent id, c2 rid, c3 name, c4 real name, c5 SID, c6 1 when built in.</summary>
        public static readonly Guid GlobalAccountDetails = new Guid("dddc406d-5e91-465f-8529-e6e35da4772e");

        /// <summary>c1 real name, c2 last password change, c4 account flags.</summary>
        public static readonly Guid LocalUserDetails = new Guid("422edab0-6d0d-4cd7-86c5-72ee4be5d637");

        /// <summary>c1 computer name, c2 computer SID.</summary>
        public static readonly Guid GlobalDomainDetails = new Guid("204e2f9e-cfe7-4fde-bf1b-5b6b3aff4566");

        /// <summary>c1 change time, c2 encrypted password, c3 encryption provider, c4 HRESULT, c5 change id, c7 agent id.</summary>
        public static readonly Guid UserAccountPasswordChange = new Guid("50bf647e-5eee-4cad-b927-c62cf32f3107");

        /// <summary>c1 policy id, c2 file resource ref, c3 time, c4 user resource ref, c5 file path, c8 command line.</summary>
        public static readonly Guid ApplicationControlAction = new Guid("9a396d44-39dc-40c3-af12-38f8678f9253");

        /// <summary>c1 policy id, c2 file resource ref, c3 user resource ref, c4 time, c5 reason, c6 file path, c9 command line.</summary>
        public static readonly Guid ApplicationJustifyAction = new Guid("2d3b8a31-45c1-439d-bbc5-361887720077");

        /// <summary>A resource's hashes: algorithm id and value.</summary>
        public static readonly Guid Hash = new Guid("58c2255f-a829-4c13-a835-529fec3adac5");
    }
}
