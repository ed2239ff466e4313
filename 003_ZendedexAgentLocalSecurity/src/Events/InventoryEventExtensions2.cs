/*
 * Extension methods that add account, computer, well-known principal and daemon resources to an
 * inventory event, attaching the resourceTypeKey element each resource type needs. Local users and
 * groups go through InventoryLocalAccount. It sends accounts with a well-known SID to the
 * well-known-principal path, and otherwise looks the resource up by SID, type and display name
 * before adding it. The out flag added tells callers whether a new resource was created, and
 * account-detail rows are written only then, so repeated calls for the same account don't
 * duplicate data.
 */
using System;
using System.Xml.Linq;
using Elderen.Data.Contracts.Agent.Constants;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.LocalSecurity.Accounts;

namespace Zendedex.Agent.LocalSecurity.Events
{
    internal static class InventoryEventExtensions2
    {
        /// <summary>
        /// Details are written only for a newly added account whose SID isn't well known. A
        /// well-known SID yields a well-known-principal resource that carries just its SID key,
        /// even when added is true.
        /// </summary>
        public static ResourceInventory AddLocalUserResource(this InventoryEvent inventoryEvent, Guid agentId, ILocalUserAccount accountDetails, out bool added)
        {
            var userResource = InventoryLocalAccount(inventoryEvent, agentId, accountDetails, ResourceTypes.LocalUser, out added);

            if (added && !IsAccountWellKnown(accountDetails))
            {
                userResource.AddGlobalAccountDetails(accountDetails, agentId);
                userResource.AddLocalUserAccountDetails(accountDetails);
            }

            return userResource;
        }

        /// <summary>
        /// Same flow as AddLocalUserResource, but a new group gets an empty membership association
        /// instead of local user details.
        /// </summary>
        public static ResourceInventory AddLocalGroupResource(this InventoryEvent inventoryEvent, Guid agentId, ILocalGroupAccount groupAccountDetails, out bool added)
        {
            var groupResource = InventoryLocalAccount(inventoryEvent, agentId, groupAccountDetails, ResourceTypes.LocalUserGroup, out added);

            if (added && !IsAccountWellKnown(groupAccountDetails))
            {
                groupResource.AddGlobalAccountDetails(groupAccountDetails, agentId);

                //When first adding the group, don't add any references to the members.
                groupResource.AddGroupMembershipAssociation(null);
            }

            return groupResource;
        }

        /// <summary>
        /// Adds the computer resource keyed by the agent id's string form, with an empty display
        /// name. Unlike the account methods, it does no lookup first and reports no added flag.
        /// </summary>
        public static ResourceInventory AddComputerResource(this InventoryEvent inventoryEvent, Guid agentId)
        {
            var computerResource = inventoryEvent.AddResource(agentId.ToString(), ResourceTypes.Computer, string.Empty);

            return computerResource;
        }

        public static ResourceInventory AddWellKnownPrincipalResource(this InventoryEvent inventoryEvent, ILocalAccount wellKnownPrincipalDetails, out bool added)
        {
            added = false;

            // Looked up by SID and type only, so an existing well-known resource with this SID is
            // reused whatever its host or account name.
            var wellKnownResource = inventoryEvent.GetResource(wellKnownPrincipalDetails.Sid, ResourceTypes.WellKnownPrincipal);
            if (wellKnownResource != null)
            {
                return wellKnownResource;
            }

            added = true;
            wellKnownResource = inventoryEvent.AddResource(wellKnownPrincipalDetails.Sid, ResourceTypes.WellKnownPrincipal,
                                                   $"{wellKnownPrincipalDetails.HostName}\\{wellKnownPrincipalDetails.AccountName}");

            var resourceKey = new XElement("resourceTypeKey");
            resourceKey.SetAttributeValue("guid", ResourceTypeKeys.GlobalAccountDetails_Sid);
            resourceKey.SetAttributeValue("SID", wellKnownPrincipalDetails.Sid);
            // AddFirst places the SID key ahead of any keys already under the resourceTypeKeys
            // element.
            wellKnownResource.Resource.ResourceTypeKeys.Element.AddFirst(resourceKey);

            return wellKnownResource;
        }

        /// <summary>
        /// Fixed identifiers for the daemon resource type and its key, used by
        /// AddMacDaemonResource.
        /// </summary>
        public static readonly Guid MacDaemonResourceTypeId = new Guid("f1eec33e-f90c-44da-941a-c739dce54930");
        public static readonly Guid MacDaemonResourceTypeKeyId = new Guid("81e84a89-d5e6-4b58-925f-ceb749d4c0b8");

        /// <summary>
        /// The service name is both the id and the display name, and the key carries create="true"
        /// and a Name attribute. There is no check for an existing resource.
        /// </summary>
        public static ResourceInventory AddMacDaemonResource(this InventoryEvent inventoryEvent, string serviceName)
        {

            var macDaemonResource = inventoryEvent.AddResource(serviceName, MacDaemonResourceTypeId, serviceName);

            var resourceKey = new XElement("resourceTypeKey");
            resourceKey.SetAttributeValue("guid", MacDaemonResourceTypeKeyId);
            resourceKey.SetAttributeValue("create", "true");
            resourceKey.SetAttributeValue("Name", serviceName);
            macDaemonResource.Resource.ResourceTypeKeys.Element.AddFirst(resourceKey);

            return macDaemonResource;
        }

        /// <summary>
        /// A SID counts as well known when it starts with "S-1-" and has at most four
        /// dash-separated parts. "S-1-5-18" splits into 4 parts and qualifies, while
        /// "S-1-5-21-1-2-3-1001" splits into 8 and doesn't. A null, blank or non-"S-1-" SID is
        /// logged as invalid and counted as not well known.
        /// </summary>
        private static bool IsAccountWellKnown(ILocalAccount account)
        {
            bool wellKnown = false;
            if (!string.IsNullOrWhiteSpace(account.Sid) && account.Sid.StartsWith("S-1-"))
            {
                wellKnown = account.Sid.Split('-').Length <= 4;
            }
            else
            {
                Logger.Warning($"Account {account.AccountName} is reporting an invalid SID: \"{account.Sid}\"");
            }

            return wellKnown;
        }

        /// <summary>
        /// Shared by the user and group methods: accountType picks the resource type, and an
        /// existing resource matching SID, type and display name is returned with added false.
        /// </summary>
        private static ResourceInventory InventoryLocalAccount(this InventoryEvent inventoryEvent, Guid agentId, ILocalAccount accountDetails, Guid accountType, out bool added)
        {
            if (accountDetails == null)
            {
                // Checked first because IsAccountWellKnown reads accountDetails.Sid straight away.
                throw new ArgumentNullException(nameof(accountDetails));
            }
            added = false;

            if (IsAccountWellKnown(accountDetails))
            {
                //Resource type will determine id string. No change for local account.
                return AddWellKnownPrincipalResource(inventoryEvent, accountDetails, out added);
            }

            // Display name has the form host\account, e.g. host "MAC1" and account "svc" give
            // "MAC1\svc".
            var displayName = $"{accountDetails.HostName}\\{accountDetails.AccountName}";
            var userResource = inventoryEvent.GetResource(accountDetails.Sid, accountType, displayName);
            if (userResource != null)
            {
                return userResource;
            }

            added = true;

            userResource = inventoryEvent.AddResource(accountDetails.Sid, accountType, displayName);

            // New local accounts are keyed by domain and relative id, with the agent id as the
            // AccountDomain value. XElement.SetAttributeValue drops an attribute whose value is
            // null, so a missing RelativeId leaves Rid off.
            var resourceKey = new XElement("resourceTypeKey");
            resourceKey.SetAttributeValue("guid", ResourceTypeKeys.GlobalAccountDetails_DomainRid);
            resourceKey.SetAttributeValue("AccountDomain", agentId);
            resourceKey.SetAttributeValue("Rid", accountDetails.RelativeId);
            userResource.Resource.ResourceTypeKeys.Element.AddFirst(resourceKey);

            return userResource;
        }
    }
}
