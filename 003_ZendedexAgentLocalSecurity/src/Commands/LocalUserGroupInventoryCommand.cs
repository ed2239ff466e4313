/*
 * Inventories local user and group accounts into the shared event and links each group to its
 * member users. System configuration is collected once in the constructor. Execute then runs
 * strictly in order: computer domain details and password policy, users keyed by account name,
 * groups, and finally membership links. Membership is resolved by name against the user map built
 * in the user pass, so that pass must come first. Any exception is logged and rethrown, so it
 * escapes Run before the event can be sent.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Elderen;
using Elderen.Diagnostics;
using Elderen.Parameters;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Commands;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Inventory;
using Zendedex.Agent.LocalSecurity.Accounts;
using Zendedex.Agent.LocalSecurity.Events;
using Unity;

namespace Zendedex.Agent.LocalSecurity.Commands
{
    [ClientCommand("Invoke", "LocalUserGroupInventory")]
    public class LocalUserGroupInventoryCommand : BaseLocalSecurityInventoryCommand
    {
        private readonly ILocalAccountManager _localAccountManager;
        private readonly SystemConfig _systemConfig;

        public LocalUserGroupInventoryCommand()
            : this(ServiceLocation.Resolve<IAgentState>(), ServiceLocation.Resolve<ILocalSecurityEventSender>(),
                ServiceLocation.Resolve<ILocalAccountManager>(),
                ServiceLocation.Resolve<IInventoryCollector<SystemConfig>>())
        {
        }

        [InjectionConstructor]
        public LocalUserGroupInventoryCommand(IAgentState agentState, ILocalSecurityEventSender eventSender, ILocalAccountManager localAccountManager, IInventoryCollector<SystemConfig> systemConfigurationCollector)
            : base(eventSender, agentState)
        {
            _localAccountManager = localAccountManager ?? throw new ArgumentNullException(nameof(localAccountManager));
            if (systemConfigurationCollector == null) throw new ArgumentNullException(nameof(systemConfigurationCollector));
            // Collected once per command instance. Its ComputerName and Sid are used by
            // AddComputerPasswordSettings.
            _systemConfig = systemConfigurationCollector.Collect();
        }

        protected override bool Execute(ParameterValueCollection parameters, CancellationToken cancellationToken)
        {
            InventoryLocalUsersAndGroups(cancellationToken);
            return true;
        }

        private void InventoryLocalUsersAndGroups(CancellationToken cancellationToken)
        {
            Logger.Info("Starting local user and group inventory.");

            try
            {
                // Maps keyed by account name. groupMembers holds the raw member names until every
                // user resource exists.
                var userResources = new Dictionary<string, ResourceInventory>();
                var groupResources = new Dictionary<string, ResourceInventory>();
                var groupMembers = new Dictionary<string, IEnumerable<string>>();
                var machineResource = LocalComputerResource;

                AddComputerPasswordSettings(cancellationToken);

                foreach (var userAccount in _localAccountManager.GetUserAccounts(cancellationToken))
                {
                    // Blank names are skipped, and for duplicate names only the first account is
                    // kept.
                    if (!string.IsNullOrWhiteSpace(userAccount.AccountName) && !userResources.ContainsKey(userAccount.AccountName))
                    {
                        // The SID must start with "S-1-" using an ordinal comparison. For example
                        // "S-1-5-21-…" passes, while null, "" or "s-1-5" are skipped with a
                        // warning.
                        if (string.IsNullOrEmpty(userAccount.Sid) || !userAccount.Sid.StartsWith("S-1-", StringComparison.Ordinal))
                        {
                            Logger.Warning($"Skipping account '{userAccount.AccountName}' because it has an invalid SID: '{userAccount.Sid}'");
                            continue;
                        }

                        Logger.Verbose($"Adding local user '{userAccount.AccountName}'.");
                        var userResource = InventoryLocalUser(userAccount);

                        machineResource.AddLocalUserAssociation(userResource);
                        userResources.Add(userAccount.AccountName, userResource);
                    }
                }

                foreach (var groupAccount in _localAccountManager.GetGroupAccounts(cancellationToken))
                {
                    if (!string.IsNullOrWhiteSpace(groupAccount.AccountName))
                    {
                        // A group named like an already inventoried user is skipped, except the
                        // group with SID S-1-5-32-544, which is kept despite the clash. A user
                        // skipped for a bad SID is not in the map, so it does not block a group of
                        // the same name.
                        if (userResources.ContainsKey(groupAccount.AccountName) && !string.Equals(groupAccount.Sid, "S-1-5-32-544"))
                        {
                            Logger.Verbose($"Not adding local group {groupAccount.AccountName} because account resource map contains key for it.");
                            continue;
                        }

                        if (string.IsNullOrEmpty(groupAccount.Sid) || !groupAccount.Sid.StartsWith("S-1-", StringComparison.Ordinal))
                        {
                            Logger.Warning($"Skipping group '{groupAccount.AccountName}' because it has an invalid SID: '{groupAccount.Sid}'");
                            continue;
                        }

                        Logger.Verbose($"Adding local group '{groupAccount.AccountName}'.");
                        // Returns null for groups with no members and for names already recorded.
                        // Such groups are neither inventoried nor linked to the machine.
                        var groupResource = AddLocalGroupAccountResource(groupAccount, groupMembers);

                        if (groupResource != null)
                        {
                            machineResource.AddLocalGroupAssociation(groupResource);
                            // Cannot collide: AddLocalGroupAccountResource refuses any name
                            // already in groupMembers, and a name reaches groupResources only
                            // after being recorded there.
                            groupResources.Add(groupAccount.AccountName, groupResource);
                        }
                    }
                }

                foreach (var groupMemberKvp in groupMembers)
                {
                    Logger.Verbose($"Adding members for local group '{groupMemberKvp.Key}'.");
                    // The indexer relies on each groupMembers key having a groupResources entry.
                    // That holds as long as InventoryLocalGroup returns a resource for every name
                    // that AddLocalGroupAccountResource records.
                    var groupResource = groupResources[groupMemberKvp.Key];

                    foreach (var member in groupMemberKvp.Value)
                    {
                        Logger.Verbose($"Adding member user '{member}'.");

                        // Members are matched by exact account name against users only. Names of
                        // groups, skipped users or unknown accounts produce a warning and no link.
                        if (userResources.ContainsKey(member))
                        {
                            groupResource.AddGroupMembershipAssociation(userResources[member]);
                        }
                        else
                        {
                            Logger.Warning($"Unable to find user member '{member}' for group '{groupMemberKvp.Key}'.");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Rethrowing lets the exception leave Run, so no partial event is sent.
                Logger.Info("Error attempting to inventory users and groups.");
                throw;
            }
        }

        private void AddComputerPasswordSettings(CancellationToken cancellationToken)
        {
            var machineResource = LocalComputerResource;
            // Domain details are added before any password settings and before any users or
            // groups.
            machineResource.AddGlobalDomainDetails(_systemConfig.ComputerName, _systemConfig.Sid);

            var globalPasswordPolicy = _localAccountManager.GetGlobalPasswordPolicy(cancellationToken);
            // A null policy simply adds no account settings. The user and group inventory still
            // proceeds.
            if (globalPasswordPolicy != null)
            {
                Logger.Verbose("Adding global password policy.");
                machineResource.AddLocalAccountSettings(globalPasswordPolicy.MinPasswordLength,
                                globalPasswordPolicy.MinPasswordAge,
                                globalPasswordPolicy.MaxPasswordAge,
                                globalPasswordPolicy.ForceLogoffSeconds,
                                globalPasswordPolicy.PasswordHistory,
                                globalPasswordPolicy.LockoutThreshold,
                                globalPasswordPolicy.LockoutDuration,
                                globalPasswordPolicy.LockoutObservationWindow);
            }
            else
            {
                Logger.Verbose("No global password policy found.");
            }
        }

        private ResourceInventory AddLocalGroupAccountResource(ILocalGroupAccount accountDetails, IDictionary<string, IEnumerable<string>> members)
        {
            // Returns early without inventorying the group when Members is blank or the group name
            // was already handled.
            if (string.IsNullOrWhiteSpace(accountDetails.Members) || members.ContainsKey(accountDetails.AccountName))
            {
                return null;
            }

            // Members is split on spaces, CR and LF only. For example "alice bob\r\ncarol" gives
            // alice, bob and carol, while tab-separated names stay joined as one name.
            members.Add(accountDetails.AccountName,
                accountDetails.Members.Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            return InventoryLocalGroup(accountDetails);
        }
    }
}
