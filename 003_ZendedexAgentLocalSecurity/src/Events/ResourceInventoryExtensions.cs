/*
 * Extension methods that fill a ResourceInventory with data-class rows and resource associations.
 * Each row is an XML element whose values go into positional attributes c1, c2 and so on, so
 * reordering an Add call changes which column a value lands in. Optional values are mostly left
 * out when absent, while null strings in account details become empty strings. Links are recorded
 * from both sides under one association id. The account resource gets a child association holding
 * the agent id, and the computer resource gets a parent association to the account's ResourceRef.
 */
using System;
using System.Xml.Linq;
using Elderen.Data.Contracts.Agent.Constants;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.LocalSecurity.Accounts;

namespace Zendedex.Agent.LocalSecurity.Events
{

    internal static class ResourceInventoryExtensions
    {
        //Always a remote machine / WebEncryptionProvider
        private static readonly Guid WebEncryptionProviderId = new Guid("6ce8cbd2-5f35-4f52-9b3f-cb5f1121fd0c");

        /// <summary>
        /// Each association id is shared by both sides of its link, so the computer-side and
        /// account-side methods must use the same constant.
        /// </summary>
        private static readonly Guid ComputerLocalUserAssociationId = new Guid("CB7A9331-278D-451F-870A-E9BC55439667");
        private static readonly Guid ComputerLocalGroupAssociationId = new Guid("F80A70DC-C727-4D33-AD9C-CF1E30B23355");
        private static readonly Guid GroupMembershipAssociationId = new Guid("47BD9CD5-F749-4906-919B-CC19619D3630");

        /// <summary>
        /// Data class ids kept here rather than taken from DataClasses.
        /// </summary>
        private static readonly Guid LocalAccountSettingsDataClassId = new Guid("a2e5e8a3-8d87-4595-a669-8ac4346e4d5e");
        private static readonly Guid MacDaemonSettingsDataClassId = new Guid("a9147ea5-dd3b-46ec-bd65-f4997854039d");

        /// <summary>
        /// Writes one password-change row. c1 is the change time as yyyy-MM-dd HH:mm:ss plus its
        /// UTC offset, formatted under the invariant culture; c2 is the encrypted password and c3
        /// always WebEncryptionProviderId. c4 is the result code, c5 appears only when an id is
        /// given, and c7 is the agent id; c6 is not written.
        /// </summary>
        public static void AddPasswordChange(this ResourceInventory resource, DateTime lastPasswordChange, string encryptedPasswordBase64, uint hresult, Guid? passwordChangeId, Guid agentId)
        {
            var dataClassRow = resource.ResourceData.DataClasses[DataClasses.UserAccountPasswordChange].AddRow();

            dataClassRow.Element.Add(new XAttribute("c1", lastPasswordChange.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)));
            dataClassRow.Element.Add(new XAttribute("c2", encryptedPasswordBase64));

            dataClassRow.Element.Add(new XAttribute("c3", WebEncryptionProviderId));
            dataClassRow.Element.Add(new XAttribute("c4", hresult));
            if (passwordChangeId.HasValue)
            {
                dataClassRow.Element.Add(new XAttribute("c5", passwordChangeId.Value));
            }

            dataClassRow.Element.Add(new XAttribute("c7", agentId));
        }

        /// <summary>
        /// Columns: c1 is the agent id and c2 the relative id, and c3 to c5 hold account name, real
        /// name and SID, with null replaced by an empty string. c6 is written as 1 only for
        /// built-in accounts and left out otherwise.
        /// </summary>
        public static void AddGlobalAccountDetails(this ResourceInventory resource, ILocalAccount accountDetails, Guid agentId)
        {
            if (accountDetails == null)
            {
                throw new ArgumentNullException(nameof(accountDetails));
            }

            var globalAccountDetails = resource.ResourceData.DataClasses[DataClasses.GlobalAccountDetails].AddRow();

            globalAccountDetails.Element.Add(new XAttribute("c1", agentId));
            globalAccountDetails.Element.Add(new XAttribute("c2", accountDetails.RelativeId));
            globalAccountDetails.Element.Add(new XAttribute("c3", (accountDetails.AccountName ?? string.Empty)));
            globalAccountDetails.Element.Add(new XAttribute("c4", (accountDetails.RealName ?? string.Empty)));
            globalAccountDetails.Element.Add(new XAttribute("c5", (accountDetails.Sid ?? string.Empty)));

            if (accountDetails.IsBuiltIn)
            {
                globalAccountDetails.Element.Add(new XAttribute("c6", 1));
            }

        }

        /// <summary>
        /// c1 is the real name, and c2 holds the last password change in the same format as
        /// AddPasswordChange, only when known. c4 holds the flags as an unsigned integer, and c3 is
        /// not written.
        /// </summary>
        public static void AddLocalUserAccountDetails(this ResourceInventory resource, ILocalAccount accountDetails)
        {
            if (accountDetails == null)
            {
                throw new ArgumentNullException(nameof(accountDetails));
            }

            //This should already be set, but re-setting in case it's a web service call.     
            var localAccountDetails = resource.ResourceData.DataClasses[DataClasses.LocalUserDetails].AddRow();

            localAccountDetails.Element.Add(new XAttribute("c1", (accountDetails.RealName ?? string.Empty)));
            if (accountDetails.LastPasswordChange.HasValue)
            {
                localAccountDetails.Element.Add(new XAttribute("c2", accountDetails.LastPasswordChange.Value.ToString("yyyy-MM-dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture)));
            }
            localAccountDetails.Element.Add(new XAttribute("c4", (uint)accountDetails.Flags));
        }

        /// <summary>
        /// One row holding the computer name in c1 and its SID in c2.
        /// </summary>
        public static void AddGlobalDomainDetails(this ResourceInventory resource, string computerName, string computerSid)
        {
            var globalAccountDetails = resource.ResourceData.DataClasses[DataClasses.GlobalDomainDetails].AddRow();

            globalAccountDetails.Element.Add(new XAttribute("c1", computerName));
            globalAccountDetails.Element.Add(new XAttribute("c2", computerSid));
        }

        /// <summary>
        /// The eight settings go to c1 through c8 in parameter order, so the argument order at call
        /// sites is the column mapping.
        /// </summary>
        public static void AddLocalAccountSettings(this ResourceInventory resource, int minPasswordLength, int minPasswordAge, int maxPasswordAge, int forceLogoffSeconds, int passwordHistory, int lockoutThreshold, int lockoutDuration, int lockoutObservationWindow)
        {
            var localAccountSettings = resource.ResourceData.DataClasses[LocalAccountSettingsDataClassId].AddRow();

            localAccountSettings.Element.Add(new XAttribute("c1", minPasswordLength));
            localAccountSettings.Element.Add(new XAttribute("c2", minPasswordAge));
            localAccountSettings.Element.Add(new XAttribute("c3", maxPasswordAge));
            localAccountSettings.Element.Add(new XAttribute("c4", forceLogoffSeconds));
            localAccountSettings.Element.Add(new XAttribute("c5", passwordHistory));
            localAccountSettings.Element.Add(new XAttribute("c6", lockoutThreshold));
            localAccountSettings.Element.Add(new XAttribute("c7", lockoutDuration));
            localAccountSettings.Element.Add(new XAttribute("c8", lockoutObservationWindow));
        }

        /// <summary>
        /// References to other resources are written as resourceRef child elements, not attributes.
        /// daemonResource is required; the file and user references are written only when non-null,
        /// and spawnType only when not null or empty.
        /// </summary>
        public static void AddMacDaemonSettings(this ResourceInventory resource, ResourceInventory daemonResource, ResourceInventory userResource, ResourceInventory fileResource, string spawnType)
        {
            var daemonSettings = resource.ResourceData.DataClasses[MacDaemonSettingsDataClassId].AddRow();

            daemonSettings.Element.Add(CreateResourceReferenceElement("c1", daemonResource.ResourceRef));
            if (fileResource != null)
            {
                daemonSettings.Element.Add(CreateResourceReferenceElement("c2", fileResource.ResourceRef));
            }
            if (userResource != null)
            {
                daemonSettings.Element.Add(CreateResourceReferenceElement("c3", userResource.ResourceRef));
            }
            if (!string.IsNullOrEmpty(spawnType))
            {
                daemonSettings.Element.Add(new XAttribute("c4", spawnType));
            }
        }

        /// <summary>
        /// User side of the computer-user link: stores the agent id under the shared association
        /// id, while AddLocalUserAssociation writes the computer side.
        /// </summary>
        public static void AddLocalComputerAssociationToUser(this ResourceInventory resource, Guid agentId)
        {
            resource.ResourceData.ChildResourceAssociations[ComputerLocalUserAssociationId].AddAssociation(agentId);
        }

        /// <summary>
        /// Group counterpart of AddLocalComputerAssociationToUser; it pairs with
        /// AddLocalGroupAssociation.
        /// </summary>
        public static void AddLocalComputerAssociationToGroup(this ResourceInventory resource, Guid agentId)
        {
            resource.ResourceData.ChildResourceAssociations[ComputerLocalGroupAssociationId].AddAssociation(agentId);
        }

        /// <summary>
        /// Computer side of the link, referring to the user by its ResourceRef.
        /// </summary>
        public static void AddLocalUserAssociation(this ResourceInventory computerResource, ResourceInventory localUserResource)
        {
            computerResource.ResourceData.ParentResourceAssociations[ComputerLocalUserAssociationId].AddAssociation(localUserResource.ResourceRef);
        }

        public static void AddLocalGroupAssociation(this ResourceInventory computerResource, ResourceInventory groupResouce)
        {
            computerResource.ResourceData.ParentResourceAssociations[ComputerLocalGroupAssociationId].AddAssociation(groupResouce.ResourceRef);
        }

        /// <summary>
        /// Passing null, as AddLocalGroupResource does for a new group, runs the indexer lookup for
        /// the membership association but adds no reference.
        /// </summary>
        public static void AddGroupMembershipAssociation(this ResourceInventory groupResource, ResourceInventory memberResource)
        {
            //When a group is first added, the GroupMember association needs to initialized, but the memberResource likely doesn't exist yet.
            var groupMemberships = groupResource.ResourceData.ParentResourceAssociations[GroupMembershipAssociationId];
            if (memberResource != null)
            {
                groupMemberships.AddAssociation(memberResource.ResourceRef);
            }
        }

        /// <summary>
        /// Builds a reference element, e.g. ("c1", 42) gives &lt;resourceRef col="c1" ref="42"
        /// /&gt;.
        /// </summary>
        private static XElement CreateResourceReferenceElement(string columnName, int resourceReference)
        {
            return new XElement("resourceRef", new XAttribute("col", columnName), new XAttribute("ref", $"{resourceReference}"));
        }
    }
}
