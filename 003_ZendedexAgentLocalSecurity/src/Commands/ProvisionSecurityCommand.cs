/*
 * Brings local user accounts and groups on this machine in line with provisioning items, which the
 * command parameters name by id, and reports whether anything changed so that an inventory is
 * needed. Users are processed before groups. Each user is found by relative id or by name, created
 * with a server-supplied password if it is missing, then has its full name and disabled state
 * adjusted. Each group is found or created; three include/exclude passes (built-in, provisioned
 * and SID users) add members and mark the existing ones in a shared dictionary. Marked members are
 * then removed unless the JIT database shows they are managed, and every changed user or group is
 * re-read and inventoried with an association to this agent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Commands;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.LocalSecurity.Accounts;
using Zendedex.Agent.LocalSecurity.Events;
using Zendedex.Agent.LocalSecurity.JIT;
using Zendedex.Agent.LocalSecurity.Security;
using Zendedex.Agent.LocalSecurity.ServiceModel;
using Elderen;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.LocalSecurity;
using Elderen.Data.Contracts.Agent.LocalSecurity.Services;
using Elderen.Data.Contracts.Agent.Principals;
using Elderen.Parameters;
using Elderen.Security.Cryptography;
using System.Threading;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Diagnostics;
using Zendedex.Extensions;

namespace Zendedex.Agent.LocalSecurity.Commands
{
    [ClientCommand("Invoke", "LssProvisioning")]
    public class ProvisionSecurityCommand : BaseLocalSecurityInventoryCommand
    {
        /// <summary>
        /// Supplies the agent id used for password requests and inventory associations, and the
        /// certificate that decrypts provisioned passwords.
        /// </summary>
        private readonly IAgentState _agentState;
        /// <summary>
        /// Source of the provisioning items by id, and the store for each user's password hash and
        /// encrypted password.
        /// </summary>
        private readonly IClientItemManager _clientItemManager;
        private readonly ILocalAccountManager _localAccountManager;
        /// <summary>
        /// Re-encrypts the plain password before it is attached to an inventoried password change.
        /// </summary>
        private readonly IWebEncryptor _webEncryptor;
        private readonly ILocalSecurityClientFactory _localSecurityClientFactory;
        /// <summary>
        /// Its Username is the one account name that AssertUser refuses to provision.
        /// </summary>
        private readonly IServiceAccount _serviceAccount;
        /// <summary>
        /// Path of the JIT database that is consulted before group members are removed; it is set
        /// once, in the constructor.
        /// </summary>
        private readonly string _jitDatabaseLocation;

        /// <summary>
        /// Default constructor
        /// </summary>
        public ProvisionSecurityCommand() : this(
            ServiceLocation.Resolve<IAgentState>(),
            ServiceLocation.Resolve<IClientItemManager>(),
            ServiceLocation.Resolve<Events.ILocalSecurityEventSender>(),
            ServiceLocation.Resolve<ILocalAccountManager>(),
            ServiceLocation.Resolve<ILocalSecurityClientFactory>(),
            ServiceLocation.Resolve<IWebEncryptor>(),
            ServiceLocation.Resolve<IServiceAccount>(),
            null)
        {
        }

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="jitDbLocation"></param>
        public ProvisionSecurityCommand(string jitDbLocation) : this(
            ServiceLocation.Resolve<IAgentState>(),
            ServiceLocation.Resolve<IClientItemManager>(),
            ServiceLocation.Resolve<Events.ILocalSecurityEventSender>(),
            ServiceLocation.Resolve<ILocalAccountManager>(),
            ServiceLocation.Resolve<ILocalSecurityClientFactory>(),
            ServiceLocation.Resolve<IWebEncryptor>(),
            ServiceLocation.Resolve<IServiceAccount>(),
            jitDbLocation)
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public ProvisionSecurityCommand(
            IAgentState agentState,
            IClientItemManager clientItemManager,
            ILocalSecurityEventSender sender,
            ILocalAccountManager localAccountManager,
            ILocalSecurityClientFactory localSecurityClientFactory,
            IWebEncryptor webEncryptor,
            IServiceAccount serviceAccount,
            string jitDatabaseLocation = null)
            : base(sender, agentState)
        {
            // Each dependency is required, so a null argument fails at construction rather than
            // part-way through provisioning.
            _agentState = agentState ?? throw new ArgumentNullException(nameof(agentState));
            _clientItemManager = clientItemManager ?? throw new ArgumentNullException(nameof(clientItemManager));
            _localAccountManager = localAccountManager ?? throw new ArgumentNullException(nameof(localAccountManager));
            _localSecurityClientFactory = localSecurityClientFactory ??
                                          throw new ArgumentNullException(nameof(localSecurityClientFactory));
            _webEncryptor = webEncryptor ?? throw new ArgumentNullException(nameof(webEncryptor));
            _serviceAccount = serviceAccount ?? throw new ArgumentNullException(nameof(serviceAccount));

            if (_jitDatabaseLocation == null)
            {
                // With no location given, the path falls back to jit.db in a JIT folder under the
                // agent configuration directory; AssertGroup checks that the file exists before
                // opening it.
                _jitDatabaseLocation = jitDatabaseLocation ??
                                       Path.Combine(AgentEnvironment.ConfigurationPath.FullName, "JIT", "jit.db");
            }
        }

        /// <summary>
        /// Execute the command
        /// </summary>
        /// <returns></returns>
        protected override bool Execute(ParameterValueCollection parameters, CancellationToken cancellationToken)
        {
            // Get the provisioned user ids
            parameters.TryGetParameterValue("ProvisionedUserIds", out Guid[] userIds);
            // A missing parameter is tolerated, because both provisioning paths return false for a
            // null or empty id array.
            parameters.TryGetParameterValue("ProvisionedUserGroupIds", out Guid[] groupIds);

            bool inventoryNeeded = false;
            
            // Users go first, so accounts created here already exist when group matching lists the
            // local users. The non-short-circuit |= makes the group step run even when the user
            // step already returned true.
            inventoryNeeded |= ProvisionUsers(userIds, cancellationToken);
            inventoryNeeded |= ProvisionGroups(groupIds, cancellationToken);

            // True means at least one user or group was created or modified and has inventory
            // attached.
            return inventoryNeeded;
        }

        /// <summary>
        /// Command to handle the provisioning aspect
        /// </summary>
        /// <returns>True if inventory is needed</returns>
        private bool ProvisionUsers(Guid[] userIds, CancellationToken cancellationToken)
        {
            // No ids means nothing to do, which also covers an absent parameter.
            if (userIds == null || userIds.Length == 0)
            {
                return false;
            }

            // Items are fetched bypassing the cache so the latest provisioning data is used, and
            // Cast throws if an item is not a provisioned user. The query is lazy and only runs
            // inside the loop of the overload below.
            var users = _clientItemManager
                .GetItems(userIds, ItemUpdateMode.BypassCache)
                .Select(kvp => kvp.Value.InnerContract)
                .Cast<ProvisionedUserResourceContract>();

            return ProvisionUsers(users, cancellationToken);
        }

        /// <summary>
        /// Process the parameters
        /// </summary>
        private bool ProvisionUsers(IEnumerable<ProvisionedUserResourceContract> users, CancellationToken cancellationToken)
        {
            // One client is created per batch and shared by every user's password request.
            var lssClient = _localSecurityClientFactory.Create();
            var inventoryNeeded = false;
            foreach (var user in users)
            {
                // Every user is processed even after one reports a change, but an exception from
                // any user ends the batch and leaves the later users untouched.
                inventoryNeeded |= AssertUser(cancellationToken, user, lssClient);
            }

            return inventoryNeeded;
        }

        /// <summary>
        /// Makes one local account match a provisioned user, and returns true after attaching its
        /// inventory when the account was created or changed. Password handling applies only to
        /// newly created accounts; existing accounts keep their password.
        /// </summary>
        private bool AssertUser(CancellationToken cancellationToken, ProvisionedUserResourceContract user, ILocalSecurity lssClient)
        {
            // Safety guard - don't allow them to edit the service account, it can cause problems.
            if (user.AccountName.Equals(_serviceAccount.Username, StringComparison.OrdinalIgnoreCase))
            {
                // The name check is case-insensitive, and the throw that follows aborts the rest
                // of the batch.
                var errorMessage = $"Attempt to provision well-known service account '{_serviceAccount.Username}' not allowed.";
                Logger.Info(errorMessage);
                throw new Exception(errorMessage);
            }

            Logger.Verbose($"Provisioning user {user.AccountName} {user.RelativeId}...");

            var accountDataChanged = false;
            ILocalUserAccount localAccount = null;

            // Lookup by RID
            if (user.RelativeId != 0)
            {
                // A nonzero RID is authoritative: the account must exist under that RID, otherwise
                // provisioning stops with an exception rather than falling back to the name.
                localAccount = _localAccountManager.GetLocalUserAccountByRid(cancellationToken, user.RelativeId);
                if (localAccount == null)
                {
                    throw new Exception($"Unable to provision account with RID {user.RelativeId}. Account wasn't found.");
                }
            }

            // If localAccount is not null at this point, we found the account by RID.
            // Otherwise it is null and we didn't find it.
            // Either way, look up by name to see if we can avoid creating a new account.
            if (localAccount == null)
            {
                // Because a failed RID lookup throws, this name lookup runs only when the RID is
                // 0.
                localAccount = _localAccountManager.GetLocalUserAccount(cancellationToken, user.AccountName);
            }

            // Holds the decrypted password only for a newly created account; it is reused below
            // for the inventory record.
            string unsecurePass = null;
            var shouldInventoryPasswordChanges = false;

            // Create the user if it doesn't exist
            if (localAccount == null)
            {
                Logger.Verbose($"Unable to find user {user.AccountName} {user.RelativeId}. Will create it.");

                // Set the password if it's provided
                if (!string.IsNullOrWhiteSpace(user.PasswordHash))
                {
                    var agentCertificate = _agentState.AgentCertificates.Certificate;
                    // The stored hash decides whether the server must be asked again: a missing or
                    // different hash triggers a fresh request, while a matching hash reuses the
                    // encrypted password already stored locally.
                    var currentClientPasswordHash = _clientItemManager.GetClientPasswordHash(user.ItemId);
                    string encryptedProvisioningPassword = null;

                    // Check the hash vs the current encrypted password in the database.
                    // If it is provided and the password has been changed, get a new one from the server.
                    if (string.IsNullOrEmpty(currentClientPasswordHash) || !user.PasswordHash.Equals(currentClientPasswordHash))
                    {
                        try
                        {
                            // The server returns the password encrypted, and it stays encrypted
                            // until the agent certificate decrypts it below.
                            encryptedProvisioningPassword = lssClient.RequestPassword(_agentState.Id, user.ItemId);
                        }
                        catch (Exception ex)
                        {
                            Logger.Exception(ex,
                                "Failed to request password from server, exiting user provisioning");
                            // Rethrowing ends provisioning before any account is created, and the
                            // exception leaves the whole batch.
                            throw;
                        }

                        // Set the client password along with the hash
                        _clientItemManager.SetEncryptedClientPassword(user.ItemId, user.PasswordHash, encryptedProvisioningPassword);
                    }
                    else
                    {
                        // Get the existing client password
                        encryptedProvisioningPassword = _clientItemManager.GetEncryptedClientPassword(user.ItemId);
                    }

                    // Decrypt it for use
                    unsecurePass = RSA.Decrypt(agentCertificate, encryptedProvisioningPassword).ToUnsecureString();
                }

                // The account is created only once its password is at hand, so a failed password
                // fetch leaves no account behind.
                _localAccountManager.CreateNewLocalUser(cancellationToken, user.AccountName, string.Empty);
                // The account is read back after creation so that the full-name and flag checks
                // below compare against its real state.
                localAccount = _localAccountManager.GetLocalUserAccount(cancellationToken, user.AccountName);
                // Creation alone counts as a change, so a new account is always inventoried.
                accountDataChanged = true;

                if (!string.IsNullOrEmpty(unsecurePass))
                {
                    Logger.Verbose("Using provided password for user.");
                    // The account was created with an empty password, so the real one is applied
                    // here as a separate step.
                    _localAccountManager.SetLocalUserAccountPassword(cancellationToken, user.AccountName, unsecurePass);
                    // Only this path records a password change in the inventory.
                    shouldInventoryPasswordChanges = true;
                }
                else
                {
                    Logger.Verbose("No password set for user.");
                }
            }
            else
            {
                Logger.Verbose($"Found user {user.AccountName} {user.RelativeId}.");
            }

            // The full name is updated only when one is provided and differs from the current one;
            // a blank value leaves the existing name alone.
            if (!string.IsNullOrWhiteSpace(user.AccountFullName) && !user.AccountFullName.Equals(localAccount.RealName))
            {
                _localAccountManager.SetLocalUserAccountFullName(cancellationToken, user.AccountName, user.AccountFullName);
                accountDataChanged = true;
            }
            // The numeric AccountFlags value is compared as a whole, but only the disabled bit is
            // acted on.
            var desiredFlags = (AccountFlags)user.AccountFlags;
            if (desiredFlags != localAccount.Flags)
            {
                // For example, if the desired flags include AccountDisabled and the local flags do
                // not, enableAccount is false and isAccountEnabled is true, so the account gets
                // disabled.
                var enableAccount = (desiredFlags & AccountFlags.AccountDisabled) == 0;
                var isAccountEnabled = (localAccount.Flags & AccountFlags.AccountDisabled) == 0;

                if (!enableAccount && isAccountEnabled)
                {
                    _localAccountManager.DisableLocalUserAccount(cancellationToken, localAccount.AccountName);
                    accountDataChanged = true;
                }
                else if (enableAccount && !isAccountEnabled)
                {
                    _localAccountManager.EnableLocalUserAccount(cancellationToken, localAccount.AccountName);
                    accountDataChanged = true;
                }
                else
                {
                    // Differences in any other flag land here; they are not applied and do not
                    // count as a change.
                    Logger.Verbose("Not changing enabled/disabled status.");
                }
            }

            if (!accountDataChanged)
            {
                Logger.Verbose($"No changes made to user {localAccount.AccountName}.");
                // An unchanged account returns false and gets no inventory.
                return false;
            }

            // Refresh the account info
            localAccount = _localAccountManager.GetLocalUserAccount(cancellationToken, localAccount.AccountName);

            Logger.Verbose($"Changes were made to user {localAccount.AccountName}. Inventorying...");

            // Inventory if the user account changed
            var userResourceInventory = InventoryLocalUser(localAccount);
            // Add a local computer association
            userResourceInventory.AddLocalComputerAssociationToUser(_agentState.Id);

            // LastPasswordChange comes from the refreshed account. The plain password is encrypted
            // again for the inventory record, which also carries the agent id.
            if (shouldInventoryPasswordChanges)
            {
                userResourceInventory
                    .AddPasswordChange(localAccount.LastPasswordChange.Value,
                        _webEncryptor.Encrypt(unsecurePass),
                        0u,
                        null,
                        _agentState.Id);
            }

            return true;
        }

        /// <summary>
        /// Command to handle the provisioning aspect
        /// </summary>
        /// <returns></returns>
        private bool ProvisionGroups(Guid[] groupIds, CancellationToken cancellationToken)
        {
            // Handles a null or empty array the same way as for users.
            if (groupIds == null || groupIds.Length == 0)
            {
                return false;
            }

            // As with users, items bypass the cache and must all be provisioned groups, or the
            // cast throws.
            var groups = _clientItemManager
                .GetItems(groupIds, ItemUpdateMode.BypassCache)
                .Select(kvp => kvp.Value.InnerContract)
                .Cast<ProvisionedUserGroupResourceContract>();

            return ProvisionGroups(groups, cancellationToken);
        }

        /// <summary>
        /// Process the parameters
        /// </summary>
        private bool ProvisionGroups(IEnumerable<ProvisionedUserGroupResourceContract> groups, CancellationToken cancellationToken)
        {
            var inventoryNeeded = false;
            foreach (var group in groups)
            {
                // Groups are handled one at a time, and an exception from AssertGroup ends the
                // batch.
                inventoryNeeded |= AssertGroup(cancellationToken, group);
            }

            return inventoryNeeded;
        }

        /// <summary>
        /// Reconciles one local group's membership with the include and exclude lists, and returns
        /// true when the group was created or its membership changed.
        /// </summary>
        private bool AssertGroup(CancellationToken cancellationToken, ProvisionedUserGroupResourceContract group)
        {
            Logger.Verbose($"Provisioning group {group.AccountName}...");

            // groupAdded seeds the change flag, so a newly created group is inventoried even if no
            // member is added.
            var localGroup = GetLocalGroupFromProvisionedGroup(cancellationToken, group, out var groupAdded);
            var groupDataChanged = groupAdded;

            // Members is a whitespace-separated list of names, and a null value gives an empty
            // membership.
            var currentMembership = localGroup.Members?.Split(new [] {' ', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];

            // The local users are listed once and shared by all three matching passes.
            var allUsers = _localAccountManager.GetUserAccounts(cancellationToken).ToList();
            // Only names that match a local user account count as current members; any other name
            // in Members is never marked and never removed here.
            var currentUsers = allUsers.Where(acct => currentMembership.Contains(acct.AccountName)).ToList();
            // ToDictionary throws if two matching accounts share a name.
            IDictionary<string, ILocalUserAccount> currentMembersByName = currentUsers.ToDictionary(acct => acct.AccountName);
            // If present as a key, this user is a current member of the group and needs to be removed if they are in the exclusion list.
            IDictionary<string, byte> currentMembersNeedDeleting = currentUsers.ToDictionary(acct => acct.AccountName, acct => (byte)0);

            Logger.Verbose("Processing built-in users.");
            // The three passes share both dictionaries, so a later pass overwrites an earlier
            // mark: a user included as built-in (mark 1) but excluded by SID (mark 2) ends up
            // removed. Built-in users match by RID only.
            groupDataChanged |= MatchUsers(allUsers, localGroup, currentMembersByName, currentMembersNeedDeleting, group.IncludeBuiltinUsers, group.ExcludeBuiltinUsers, (builtInAccount, localAccount) => builtInAccount.RelativeId == localAccount.RelativeId, builtInAccount => $"{builtInAccount.RelativeId}", cancellationToken);

            Logger.Verbose("Processing provisioned users.");
            // Provisioned users match by name, or by RID when that RID is nonzero, so a RID of 0
            // never matches an account by RID.
            groupDataChanged |= MatchUsers(allUsers, localGroup, currentMembersByName, currentMembersNeedDeleting, group.IncludeProvisionedUsers, group.ExcludeProvisionedUsers, (provisionedAccount, localAccount) => localAccount.AccountName == provisionedAccount.AccountName || (localAccount.RelativeId == provisionedAccount.RelativeId && provisionedAccount.RelativeId != 0), provisionedAccount => $"{provisionedAccount.RelativeId}, {provisionedAccount.AccountName}", cancellationToken);

            Logger.Verbose("Processing SID users.");
            // SID users match when the account's SID string equals the contract's SID as rendered
            // by ToString.
            groupDataChanged |= MatchUsers(allUsers, localGroup, currentMembersByName, currentMembersNeedDeleting, group.IncludeUsers, group.ExcludeUsers, (sidAccount, localAccount) => localAccount.Sid == sidAccount.Sid.ToString(), sidAccount => $"{sidAccount.Sid}", cancellationToken);

            JITDatabase jitDatabase = null;

            // A missing JIT file disables the JIT check instead of failing, so every marked member
            // can then be removed.
            if (File.Exists(_jitDatabaseLocation))
            {
                jitDatabase = new JITDatabase(_jitDatabaseLocation);
            }
            else
            {
                Logger.Warning($"JIT database was not found at '{_jitDatabaseLocation}', JIT group membership will not be evaluated.");
            }

            // Members left at 0 are removed only when the group demands exact membership; members
            // marked as included are never removed here.
            foreach(var userNeedsDelete in currentMembersNeedDeleting)
            {
                // 2 indicates that the user is explicitly excluded, and they need to be removed from the group
                // For some strange reason, 1 is used for 'included' and 'not marked for deletion' so we don't strictly
                // need to see if it is greater than 0.
                if (userNeedsDelete.Value == 2 || (userNeedsDelete.Value == 0 && group.ExactMembership))
                {
                    // Only initial members can carry a mark of 0 or 2, so this lookup always finds
                    // the key.
                    var username = currentMembersByName[userNeedsDelete.Key].AccountName;
                    var shouldRemove = true;

                    // There is an explicit demand signal associated with this account, we'll assume whoever
                    // is managing it will take care of removing the account at the appropriate time.
                    if (jitDatabase != null && jitDatabase.ManagedPidExists(localGroup.AccountName, username))
                    {
                        // A JIT-managed member is skipped for exclusion and for exact-membership
                        // removal alike, and skipping it does not count as a change.
                        Logger.Info($"User '{username}' is being managed by JIT group membership for group '{localGroup.AccountName}', user will not be removed.");
                        shouldRemove = false;
                    }

                    if (shouldRemove)
                    {
                        Logger.Verbose("Deleting member '{0}' from group '{1}' because {2}.", username, localGroup.AccountName, userNeedsDelete.Value == 2 ? "it was explicitly excluded." : "the group specified exact membership and it wasn't explicitly included.");
                        // Removal is the only change made in this loop, since additions already
                        // happened in MatchUsers.
                        _localAccountManager.RemoveLocalUserFromGroup(cancellationToken, localGroup.AccountName, username);
                        groupDataChanged = true;
                    }
                }
            }

            var inventoryNeeded = false;
            if (groupDataChanged)
            {
                Logger.Verbose($"Changes were made to group {localGroup.AccountName}. Inventorying...");

                // Inventory the changed data
                var updatedLocalGroup = _localAccountManager.GetLocalGroupAccount(cancellationToken, localGroup.AccountName);
                // The inventory is built from the group as re-read after the changes, so it
                // reflects the final membership.
                var localGroupDataItemResourceInventory = InventoryLocalGroup(updatedLocalGroup);
                localGroupDataItemResourceInventory.AddLocalComputerAssociationToGroup(_agentState.Id);
                // Each remaining member is looked up by name and inventoried as a user linked to
                // the group; this split also treats tabs as separators.
                foreach (var groupMemberName in updatedLocalGroup.Members.Split(new [] {' ', '\t', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries))
                {
                    var groupMemberAccount = _localAccountManager.GetLocalUserAccount(cancellationToken, groupMemberName);
                    var groupMemberResourceInventory = InventoryLocalUser(groupMemberAccount);
                    localGroupDataItemResourceInventory.AddGroupMembershipAssociation(groupMemberResourceInventory);
                }

                inventoryNeeded = true;
            }
            else
            {
                Logger.Verbose($"No changes made to group {localGroup.AccountName}.");
                inventoryNeeded = false;
            }


            return inventoryNeeded;
        }

        /// <summary>
        /// Runs one pass over an include list and an exclude list of one contract type, finding
        /// each entry among the local users through accountMatchFunc. An included user who is not
        /// yet a member is added at once. For existing members, the outcome is only recorded in
        /// currentMembersNeedDeleting, and the caller does the actual removal. Returns true only
        /// when a user was added.
        /// </summary>
        private bool MatchUsers<T>(IList<ILocalUserAccount> allUsers, ILocalGroupAccount group, IDictionary<string, ILocalUserAccount> currentMembersByName, IDictionary<string, byte> currentMembersNeedDeleting, IEnumerable<T> includedUsers, IEnumerable<T> excludedUsers, Func<T, ILocalUserAccount, bool> accountMatchFunc, Func<T, string> identifierFunc, CancellationToken cancellationToken) where T : BaseContract
        {
            var dataChanged = false;
            // Includes are tagged true and come before excludes tagged false, so when one pass
            // both includes and excludes the same member, the exclusion mark wins.
            foreach (var tu in includedUsers.Select((T iu) => Tuple.Create(iu, true)).Concat(excludedUsers.Select(eu => Tuple.Create(eu,false))))
            {
                T user = tu.Item1;
                bool included = tu.Item2;
                // The identifier is used only in log and error messages.
                var identifier = identifierFunc(user);

                // When several local accounts match, the first one is taken.
                var localAccount = allUsers.FirstOrDefault(u => accountMatchFunc(user, u));

                if (localAccount == null)
                {
                    // If the account wasn't found, it may be someone who hasn't logged in to windows yet.
                    if (included)
                    {
                        // An included user who cannot be found stops the whole group, and the
                        // error propagates out through Execute.
                        throw new Exception($"Unable to find requested user: '{identifier}'");
                    }

                    Logger.Verbose($"Excluded user '{identifier}' not found. No-op.");
                    continue;
                }

                // The account is found, compare it with the currently managed accounts and determine if it needs to be added or removed from the group
                if (currentMembersByName.ContainsKey(localAccount.AccountName))
                {
                    if (included)
                    {
                        Logger.Verbose($"Included user {identifier} is already a member of the group. No-op.");
                        // Mark 1 keeps this member through the removal step, even under
                        // ExactMembership.
                        currentMembersNeedDeleting[localAccount.AccountName] = 1;
                    }
                    else
                    {
                        Logger.Verbose($"Excluded user {identifier} is a member of the group and will be marked for removal.");
                        // Mark 2 leads to removal later in AssertGroup, unless the JIT database
                        // manages this member.
                        currentMembersNeedDeleting[localAccount.AccountName] = 2;
                    }
                }
                else if (included)
                {
                    Logger.Verbose($"Included user {identifier} is not a member of the group and will be added.");
                    // The added user gets mark 1 but is not put into currentMembersByName, so if a
                    // later pass excludes the same user, it finds the user absent and leaves them
                    // in the group.
                    _localAccountManager.AddLocalUserToGroup(cancellationToken, group.AccountName, localAccount.AccountName);
                    currentMembersNeedDeleting[localAccount.AccountName] = 1;
                    dataChanged = true;
                }
                else
                {
                    Logger.Verbose($"Excluded user {identifier} is not a member of the group. No-op.");
                }
            }

            return dataChanged;
        }

        /// <summary>
        /// Gets a local group from provisioning data
        /// </summary>
        private ILocalGroupAccount GetLocalGroupFromProvisionedGroup(CancellationToken cancellationToken, ProvisionedUserGroupResourceContract group, out bool groupAdded)
        {
            ILocalGroupAccount localGroup = null;
            groupAdded = false;

            // A nonzero RID matches only by RID, and a RID of 0 matches only by name; so a group
            // given with a nonzero RID is never found by its name.
            localGroup = _localAccountManager.GetGroupAccounts(cancellationToken)
                .FirstOrDefault(g =>
                {
                    if ((group.RelativeId != 0 && g.RelativeId == group.RelativeId) || (group.RelativeId == 0 && g.AccountName == group.AccountName))
                    {
                        return true;
                    }

                    return false;
                });

            // A group with a nonzero RID must already exist, so only groups identified by name can
            // be created.
            if (localGroup == null && group.RelativeId != 0)
            {
                throw new Exception($"Unable to provision group with RID {group.RelativeId}. Account wasn't found.");
            }

            if (localGroup != null)
            {
                Logger.Verbose($"Found existing group {localGroup.AccountName}.");
                return localGroup;
            }

            // The new group is created by name and then re-read, so the caller gets its account
            // data.
            _localAccountManager.CreateNewLocalGroup(cancellationToken, group.AccountName);
            // groupAdded lets AssertGroup inventory the new group even when no members change.
            groupAdded = true;

            Logger.Verbose($"Created new group {group.AccountName}.");
            return _localAccountManager.GetLocalGroupAccount(cancellationToken, group.AccountName);
        }
    }
}
