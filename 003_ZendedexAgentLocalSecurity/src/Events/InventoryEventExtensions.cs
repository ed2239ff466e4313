/*
 * Builds inventory resources on an InventoryEvent for local users and groups, well-known
 * principals, the agent's computer, files identified by SHA1 hash, and mac daemons, giving most of
 * them a resourceTypeKey XML element that identifies the resource. Account entries go through
 * InventoryLocalAccount, which sends SIDs with four or fewer dash-separated parts to
 * AddWellKnownPrincipalResource and otherwise finds or creates a resource keyed by agent ID and
 * relative ID. The find-or-create methods report through the added out parameter whether a new
 * resource was made, and the public account methods attach extra details only when it is true and
 * the account is not well known.
 */
using System;
using Elderen.Data.Contracts.Agent.Constants;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.LocalSecurity.Accounts;

namespace Zendedex.Agent.LocalSecurity.Events
{
    
    internal static class InventoryEventExtensions
    {

        // Interop IDs for mac clients/server communications
        public static readonly Guid MacDaemonResourceTypeId =
            new Guid(0xf1eec33eU, 0xf90c, 0x44da, 0x94, 0x1a, 0xc7, 0x39, 0xdc, 0xe5, 0x49, 0x30);
        /// <summary>
        /// AddMacDaemonResource uses both GUIDs: the first as the resource type passed to
        /// AddResource, the second as the guid attribute of the daemon's key element.
        /// </summary>
        public static readonly Guid MacDaemonResourceTypeKeyId =
            new Guid(0x81e84a89U, 0xd5e6, 0x4b58, 0x92, 0x5f, 0xce, 0xb7, 0x49, 0xd4, 0xc0, 0xb8);


        public static ResourceInventory AddLocalUserResource(this InventoryEvent inventoryEvent, Guid agentId,
            ILocalUserAccount accountDetails, out bool added)
        {
            var resourceInventory = InventoryLocalAccount(inventoryEvent, agentId, accountDetails,
                ResourceTypes.LocalUser, out added);

            // added is also true when a well-known principal was just created, so the well-known
            // check is repeated here to keep global and local-user details off principal
            // resources; a resource that already existed gets nothing more.
            if (added && !IsAccountWellKnown(accountDetails))
            {
                resourceInventory.AddGlobalAccountDetails(accountDetails, agentId);
                resourceInventory.AddLocalUserAccountDetails(accountDetails);
            }

            return resourceInventory;
        }


        public static ResourceInventory AddLocalGroupResource(this InventoryEvent inventoryEvent, Guid agentId,
            ILocalGroupAccount groupAccountDetails, out bool added)
        {
            var resourceInventory = InventoryLocalAccount(inventoryEvent, agentId, groupAccountDetails,
                ResourceTypes.LocalUserGroup, out added);

            // Same guard as for users: only a newly created, non-well-known group gets global
            // details and a membership association.
            if (added && !IsAccountWellKnown(groupAccountDetails))
            {
                resourceInventory.AddGlobalAccountDetails(groupAccountDetails, agentId);
                resourceInventory.AddGroupMembershipAssociation(null);
            }

            return resourceInventory;
        }


        public static ResourceInventory AddComputerResource(this InventoryEvent inventoryEvent, Guid agentId)
        {
            // The agent ID string becomes the resource identifier and the name is empty.
            return inventoryEvent.AddResource(agentId.ToString(), ResourceTypes.Computer, string.Empty);
        }


        public static ResourceInventory AddWellKnownPrincipalResource(this InventoryEvent inventoryEvent,
            ILocalAccount wellKnownPrincipalDetails, out bool added)
        {
            added = false;
            // Try to locate a principal with the same SID
            var resource = inventoryEvent.GetResource(wellKnownPrincipalDetails.Sid, ResourceTypes.WellKnownPrincipal, null);
            if (resource != null)
            {
                return resource;
            }

            // The principal wasn't found--return a new one
            added = true;
            // The name joins host and account with a backslash, e.g. host PC1 and account SYSTEM
            // give "PC1\SYSTEM".
            resource = inventoryEvent.AddResource(
                wellKnownPrincipalDetails.Sid,
                ResourceTypes.WellKnownPrincipal,
                wellKnownPrincipalDetails.HostName + @"\" + wellKnownPrincipalDetails.AccountName);

            var groupAdObjectTypeKey = new System.Xml.Linq.XElement("resourceTypeKey");
            groupAdObjectTypeKey.SetAttributeValue("guid", ResourceTypeKeys.GlobalAccountDetails_Sid);
            groupAdObjectTypeKey.SetAttributeValue("SID", wellKnownPrincipalDetails.Sid);
            // AddFirst puts this SID key before any keys already under ResourceTypeKeys.
            resource.Resource.ResourceTypeKeys.Element.AddFirst(groupAdObjectTypeKey);
            return resource;
        }


        public static ResourceInventory AddFileResourceByHash(this InventoryEvent inventoryEvent, string sha1Hash, string fileName, out bool added)
        {
            return AddResourceWithHash(inventoryEvent, sha1Hash, fileName, ResourceTypes.File, out added);
        }


        /// <summary>
        /// Added hash type resource based on SHA1 Hash
        /// Hashing should be implement within the derived agent
        /// </summary>
        private static ResourceInventory AddResourceWithHash(this InventoryEvent inventoryEvent, string sha1Hash, string resourceName, Guid resourceType, out bool added)
        {
            added = false;

            //Try to locate a file with the same hash/ sha1Hash
            var resource = inventoryEvent.GetResource(sha1Hash, resourceType, resourceName);
            if (resource != null)
            {
                return resource;
            }

            // The file wasn't found--return a new one
            resource = inventoryEvent.AddResource(sha1Hash, resourceType, resourceName);
            added = true;
            var hashKeyElt = new System.Xml.Linq.XElement("resourceTypeKey");
            hashKeyElt.SetAttributeValue("guid", ResourceTypeKeys.Hash);
            hashKeyElt.SetAttributeValue("create", "true");
            // The algorithm GUID records that the Hash value is SHA1, matching the sha1Hash
            // parameter the caller computed.
            hashKeyElt.SetAttributeValue("AlgorithmGuid", AlgorithmResources.Hash.Sha1Id);
            hashKeyElt.SetAttributeValue("Hash", sha1Hash);
            resource.Resource.ResourceTypeKeys.Element.AddFirst(hashKeyElt);

            return resource;
        }


        public static ResourceInventory AddMacDaemonResource(this InventoryEvent inventoryEvent, string serviceName)
        {
            // The service name serves as both identifier and display name; this method does no
            // lookup first, so every call goes to AddResource.
            var resourceInventory = inventoryEvent.AddResource(serviceName, MacDaemonResourceTypeId, serviceName);
            var macDaemonDetailsKey = new System.Xml.Linq.XElement("resourceTypeKey");
            macDaemonDetailsKey.SetAttributeValue("guid", MacDaemonResourceTypeKeyId);
            macDaemonDetailsKey.SetAttributeValue("create", "true");
            macDaemonDetailsKey.SetAttributeValue("Name", serviceName);
            resourceInventory.Resource.ResourceTypeKeys.Element.AddFirst(macDaemonDetailsKey);
            return resourceInventory;
        }


        private static bool IsAccountWellKnown(ILocalAccount account)
        {
            var accountWellKnown = false;
            // A SID counts as well known only if it is non-blank and starts with "S-1-".
            if (!string.IsNullOrWhiteSpace(account.Sid) && account.Sid.StartsWith("S-1-"))
            {
                var sidElements = account.Sid.Split('-');
                // Worked example: "S-1-5-18" splits into S, 1, 5, 18, four parts, so it is well
                // known; "S-1-5-21-1-2-3-1001" gives eight parts and is not.
                accountWellKnown = sidElements.Length <= 4; //Only SidElements of 4 or less are considered well known
            }
            else
            {
                // An invalid SID is logged and returns false, so the account is then inventoried
                // as an ordinary local account under that SID.
                Logger.Warning(
                    "Account " + account.AccountName + " is reporting an invalid SID: \"" + account.Sid +
                    "\"");
            }

            return accountWellKnown;
        }


        private static ResourceInventory InventoryLocalAccount(this InventoryEvent inventoryEvent, Guid agentId,
            ILocalAccount accountDetails, Guid accountType, out bool added)
        {
            // The null check runs before any lookup or output assignment, so a null account never
            // reaches the SID checks.
            if (accountDetails == null)
                throw new ArgumentNullException(nameof(accountDetails));

            added = false;

            if (IsAccountWellKnown(accountDetails))
            {
                // Well-known accounts return here and get the SID key from
                // AddWellKnownPrincipalResource instead of the domain/RID key below.
                return AddWellKnownPrincipalResource(inventoryEvent, accountDetails, out added);
            }


            var displayName = $"{accountDetails.HostName}\\{accountDetails.AccountName}";

            // The lookup matches on SID, account type and the host\account name, e.g. "PC1\alice".
            var existingResource = inventoryEvent.GetResource(accountDetails.Sid, accountType, displayName);
            if (existingResource != null)
            {
                return existingResource;
            }

            // The account wasn't found--return a new one
            added = true;
            var resource = inventoryEvent.AddResource(accountDetails.Sid, accountType, displayName);
            var domainRidKeyElt = new System.Xml.Linq.XElement("resourceTypeKey");
            domainRidKeyElt.SetAttributeValue("guid", ResourceTypeKeys.GlobalAccountDetails_DomainRid);
            // The agent ID is written as AccountDomain, so the key combines this agent with the
            // account's relative ID, e.g. RID 1001 on this agent.
            domainRidKeyElt.SetAttributeValue("AccountDomain", agentId);
            domainRidKeyElt.SetAttributeValue("Rid", accountDetails.RelativeId);
            resource.Resource.ResourceTypeKeys.Element.AddFirst(domainRidKeyElt);
            return resource;
        }
    }
}
