/*
 * Reads and changes local macOS user and group accounts by passing each operation to an
 * IMacScriptRunner and turning the text it returns into account objects. A single lookup splits
 * one record's output into lines. A list lookup first cuts the output into records at a line
 * holding only a dash, then parses each record the same way. ParseAccountData folds "Key: value"
 * lines and their continuation lines into a property map, and CreateAccount builds a user or group
 * object from it, stamped with names from a SystemConfig collected once in the constructor. Write
 * operations log a verbose line and pass straight through to the runner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Elderen;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Inventory;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.LocalSecurity.Accounts;
using Unity;
using static System.Environment;

namespace Zendedex.Agent.LocalSecurity.Mac
{
    [Export(typeof (ILocalAccountManager))]
    public sealed class MacLocalAccountManager : ILocalAccountManager
    {
        /// <summary>
        /// Record boundary in list output: a line holding only "-" between two platform newlines,
        /// so "A: 1", "-", "A: 2" on separate lines yields two sections.
        /// </summary>
        private static readonly string AccountSeparator = NewLine + "-" + NewLine;

        /// <summary>
        /// RealName and UniqueID are the attribute names this class writes itself, through
        /// SetLocalUserAccountProperty.
        /// </summary>
        private const string RealNameProperty = "RealName";
        private const string RecordNameProperty = "RecordName";
        private const string UniqueIdProperty = "UniqueID";
        private const string PrimaryGroupIdProperty = "PrimaryGroupID";
        /// <summary>
        /// The native attribute name contains a colon, which the parse regex's key class [A-Za-z:_]
        /// allows, so it is captured whole as one key.
        /// </summary>
        private const string PolicyDataProperty = "dsAttrTypeNative:accountPolicyData";
        private const string GroupMembershipProperty = "GroupMembership";
        private const string UserIsDisabledProperty = "isDisabled";

        private readonly IMacScriptRunner _scriptRunner;

        /// <summary>
        /// Snapshot taken once at construction; its Sid, HostName and ComputerName are reused for
        /// every lookup and every account this instance builds.
        /// </summary>
        private readonly SystemConfig _systemConfig;

        /// <summary>
        /// Parameterless path for callers outside the container: it resolves both dependencies from
        /// ServiceLocation and defers to the injection constructor, so the same null checks apply.
        /// </summary>
        public MacLocalAccountManager()
            : this(ServiceLocation.Resolve<IMacScriptRunner>(),
                ServiceLocation.Resolve<IInventoryCollector<SystemConfig>>())
        {
        }

        [InjectionConstructor]
        public MacLocalAccountManager(IMacScriptRunner scriptRunner,
            IInventoryCollector<SystemConfig> systemConfigCollector)
        {
            _scriptRunner = scriptRunner ?? throw new ArgumentNullException(nameof(scriptRunner));
            // Collect runs here, once; both a null collector and a collector returning null end in
            // ArgumentNullException naming systemConfigCollector.
            _systemConfig = systemConfigCollector?.Collect() ?? throw new ArgumentNullException(nameof(systemConfigCollector));
        }

        /// <summary>
        /// Returns null when the runner produces no non-empty lines; otherwise it returns the
        /// parsed account, which is itself null if the account object could not be constructed.
        /// </summary>
        public ILocalUserAccount GetLocalUserAccount(CancellationToken cancellationToken, string accountName)
        {
            Logger.Verbose($"Get account data for user {accountName}.");

            var lines = _scriptRunner.FetchUser(cancellationToken, accountName)
                .Split(new[] {NewLine}, StringSplitOptions.RemoveEmptyEntries);
            // ParseAccountData always stores a final key after its loop, so it is only called once
            // at least one line exists.
            if (lines.Length == 0)
            {
                Logger.Verbose($"No user data was returned for user '{accountName}.'");
                return null;
            }
            return ParseAccountData<ILocalUserAccount>(cancellationToken, lines);
        }

        /// <summary>
        /// Maps a relative id to an account by appending it to this machine's SID, asking the
        /// directory for the matching uid, and then reading the account by name.
        /// </summary>
        public ILocalUserAccount GetLocalUserAccountByRid(CancellationToken cancellationToken, int rid)
        {
            Logger.Verbose($"Get account data for rid {rid}.");

            //Get sid for rid
            var sid = $"{_systemConfig.Sid}-{rid}";
            // Example: with a machine Sid of S-1-5-21-10-20-30 and rid 1001, the runner is asked
            // about S-1-5-21-10-20-30-1001.
            var uid = _scriptRunner.GetIdForUserBySid(cancellationToken, sid);
            if (!uid.HasValue)
            {
                // When no uid comes back, this falls back to fetching and parsing every user and
                // matching RelativeId, and returns null if none matches.
                return GetUserAccounts(cancellationToken).FirstOrDefault(u => u.RelativeId == rid);
            }
            var name = _scriptRunner.FetchUserNameById(cancellationToken, uid.Value);
            // Trim removes the newline that RunScript appends after each output line, so the name
            // can be used in the per-user lookup.
            return GetLocalUserAccount(cancellationToken, name.Trim());
        }

        public ILocalGroupAccount GetLocalGroupAccount(CancellationToken cancellationToken, string accountName)
        {
            Logger.Verbose($"Get account data for group {accountName}.");

            var lines = _scriptRunner.FetchGroup(cancellationToken, accountName)
                .Split(new[] {NewLine}, StringSplitOptions.RemoveEmptyEntries);
            // Groups take the same path as users with isGroup set, so CreateAccount builds a
            // LocalMacGroupAccount; empty output gives null.
            return lines.Length == 0 ? null : ParseAccountData<ILocalGroupAccount>(cancellationToken, lines, true);
        }

        /// <summary>
        /// Iterator method: the list command runs only when enumeration starts, and each record is
        /// parsed as it is yielded, so stopping early parses fewer records.
        /// </summary>
        public IEnumerable<ILocalUserAccount> GetUserAccounts(CancellationToken cancellationToken)
        {
            Logger.Verbose("Getting account data for all users.");

            var output = _scriptRunner.FetchUserList(cancellationToken);
            var accountSections = output.Split(new[] {AccountSeparator}, StringSplitOptions.RemoveEmptyEntries);
            Logger.Verbose($"Found potentially {accountSections.Length} accounts in output of size {output.Length}.");
            foreach (var accountOutput in accountSections)
            {
                var lines = accountOutput.Split(new[] {NewLine}, StringSplitOptions.RemoveEmptyEntries);
                // An item yielded here is null when CreateAccount fails to construct the account
                // object.
                var account = ParseAccountData<ILocalUserAccount>(cancellationToken, lines);
                yield return account;
            }
        }

        /// <summary>
        /// Same lazy record-by-record parsing as GetUserAccounts, using the group list command and
        /// group objects.
        /// </summary>
        public IEnumerable<ILocalGroupAccount> GetGroupAccounts(CancellationToken cancellationToken)
        {
            Logger.Verbose("Getting account data for all groups.");

            var accountSections = _scriptRunner.FetchGroupList(cancellationToken)
                .Split(new[] {AccountSeparator}, StringSplitOptions.RemoveEmptyEntries);
            Logger.Verbose($"Found potentially {accountSections.Length} groups.");
            foreach (var accountOutput in accountSections)
            {
                var lines = accountOutput.Split(new[] {NewLine}, StringSplitOptions.RemoveEmptyEntries);
                var account = ParseAccountData<ILocalGroupAccount>(cancellationToken, lines, true);
                yield return account;
            }
        }

        /// <summary>
        /// Builds a GlobalPasswordPolicy from the runner's key=value map and returns null when that
        /// map is null or empty; fields set to literals take no value from the map.
        /// </summary>
        public GlobalPasswordPolicy GetGlobalPasswordPolicy(CancellationToken cancellationToken)
        {
            Logger.Verbose("Getting global password policy.");

            var dict = _scriptRunner.GetGlobalPasswordPolicy(cancellationToken);
            if (dict == null || dict.Count == 0)
            {
                return null;
            }
            // Minute-based settings are converted to seconds: a minutesUntilFailedLoginReset of 15
            // gives a LockoutDuration of 900, and a missing key gives 0. A missing
            // maxFailedLoginAttempts gives int.MaxValue.
            return new GlobalPasswordPolicy
            {
                ForceLogoffSeconds = int.MaxValue,
                LockoutDuration = GetIntPropertyValue(dict, "minutesUntilFailedLoginReset", 0)*60,
                LockoutObservationWindow = 0,
                LockoutThreshold = GetIntPropertyValue(dict, "maxFailedLoginAttempts", int.MaxValue),
                MaxPasswordAge = GetIntPropertyValue(dict, "maxMinutesUntilChangePassword", 0)*60,
                MinPasswordAge = 0,
                MinPasswordLength = GetIntPropertyValue(dict, "minChars", 0),
                PasswordHistory = GetIntPropertyValue(dict, "usingHistory", 0)
            };
        }

        public void CreateNewLocalUser(CancellationToken cancellationToken, string userName, string homePath)
        {
            Logger.Verbose("Creating new account for user " + userName + ".");

            _scriptRunner.CreateNewLocalUser(cancellationToken, userName, homePath);
        }

        public void SetLocalUserAccountPassword(CancellationToken cancellationToken,
            string accountName,
            string newPassword,
            string adminUser,
            string adminPassword)
        {
            Logger.Verbose("Setting new password for user " + accountName + ".");

            _scriptRunner.SetLocalUserAccountPassword(cancellationToken, accountName, newPassword,
                adminUser, adminPassword);
        }

        public void SetLocalUserAccountPassword(CancellationToken cancellationToken, string accountName,
            string newPassword)
        {
            Logger.Verbose("Setting new password for user " + accountName + ".");

            _scriptRunner.SetLocalUserAccountPassword(cancellationToken, accountName, newPassword);
        }

        public void SetLocalUserAccountFullName(CancellationToken cancellationToken, string accountName,
            string realName)
        {
            Logger.Verbose("Setting full name for user " + accountName + ".");
            _scriptRunner.SetLocalUserAccountProperty(cancellationToken, accountName, RealNameProperty, realName);
        }

        public void SetLocalUserAccountId(CancellationToken cancellationToken, string accountName, int id)
        {
            Logger.Verbose("Setting unique Id for user " + accountName + ".");
            _scriptRunner.SetLocalUserAccountProperty(cancellationToken, accountName, UniqueIdProperty, $"{id}");
        }

        public void CreateNewLocalGroup(CancellationToken cancellationToken, string groupName)
        {
            Logger.Verbose("Create new account for group " + groupName + ".");

            _scriptRunner.CreateNewLocalGroup(cancellationToken, groupName);
        }

        public void AddLocalUserToGroup(CancellationToken cancellationToken, string groupName, string memberUserName)
        {
            Logger.Verbose("Adding user " + memberUserName + " to group " + groupName + ".");

            _scriptRunner.AddLocalUserToGroup(cancellationToken, groupName, memberUserName);
        }

        public void RemoveLocalUserFromGroup(CancellationToken cancellationToken, string groupName, string memberUserName)
        {
            Logger.Verbose("Removing user " + memberUserName + " to group " + groupName + ".");

            _scriptRunner.RemoveLocalUserFromGroup(cancellationToken, groupName, memberUserName);
        }

        public void EnableLocalUserAccount(CancellationToken cancellationToken, string accountName)
        {
            Logger.Verbose("Enabling user " + accountName + ".");

            _scriptRunner.EnableLocalUserAccount(cancellationToken, accountName);
        }

        public void DisableLocalUserAccount(CancellationToken cancellationToken, string accountName)
        {
            Logger.Verbose("Disabling user " + accountName + ".");

            _scriptRunner.DisableLocalUserAccount(cancellationToken, accountName);
        }

        public bool ValidateLocalUserPassword(CancellationToken cancellationToken, string accountName,
            string password)
        {
            Logger.Verbose("Verifying password for user '" + accountName + "'.");

            return _scriptRunner.ValidateLocalUserPassword(cancellationToken, accountName, password);
        }

        public void SetLocalUserAccountProperty(CancellationToken cancellationToken, string accountName,
            string propertyName, string propertyValue)
        {
            Logger.Verbose(
                "Setting local account '" + accountName + "' property '" + propertyName + "' to '" + propertyValue +
                "'.");

            _scriptRunner.SetLocalUserAccountProperty(cancellationToken, accountName, propertyName, propertyValue);
        }

        #region Parsing methods

        /// <summary>
        /// A missing key logs at Info and returns defaultValue. A present but unparsable value logs
        /// a warning and returns 0, because TryParse writes 0 into value on failure; for example
        /// "abc" gives 0 even with a default of int.MaxValue.
        /// </summary>
        private static int GetIntPropertyValue(IDictionary<string, string> properties, string propertyName,
            int defaultValue)
        {
            var value = defaultValue;
            if (properties.ContainsKey(propertyName))
            {
                if (!int.TryParse(properties[propertyName], out value))
                {
                    Logger.Warning("Unable to parse property '" + propertyName + "': '" + properties[propertyName] +
                                   "'.");
                }
            }
            else
            {
                Logger.Info($"Property '{propertyName}' not found. Using default value of '{defaultValue}'");
            }
            return value;
        }

        /// <summary>
        /// Turns dscl-style lines into a property map. A line matching "Key: value" starts a new
        /// property, and any other line is appended to the current value, so multi-line attributes
        /// keep every line.
        /// </summary>
        private T ParseAccountData<T>(CancellationToken cancellationToken, IEnumerable<string> lines, bool isGroup = false)
            where T : ILocalAccount
        {
            // key stays null until the first key line. Values are built with AppendLine, so every
            // stored value ends with a newline.
            string key = null;
            var valueBuilder = new StringBuilder();
            var accountProperties = new Dictionary<string, string>();
            foreach (var line in lines)
            {
                // Sometimes the output includes a leading space and sometimes not, regardless of other line formatting.
                // This regex takes care of that.
                var matches = Regex.Match(line, @"^([A-Za-z:_]+): ?(.*)$");
                if (matches.Success)
                {
                    // A new key line closes the previous property; Dictionary.Add throws if a key
                    // repeats within one record.
                    if (key != null)
                    {
                        accountProperties.Add(key, valueBuilder.ToString());
                        valueBuilder = new StringBuilder();
                    }
                    key = matches.Groups[1].Value;
                    // Example: "RealName:" followed by " Jane Roe" stores an empty line and then "
                    // Jane Roe" under RealName, because the indented line cannot match the regex
                    // and is appended as a continuation line.
                    valueBuilder.AppendLine(matches.Groups[2].Value);
                }
                else
                {
                    // Lines before the first key end up at the start of the first property's
                    // value, because the builder is only reset when a previous key exists.
                    valueBuilder.AppendLine(line);
                }
            }
            // Flushes the last property, which has no later key line to close it.
            accountProperties.Add(key, valueBuilder.ToString());

            return CreateAccount<T>(cancellationToken, accountProperties, isGroup);
        }

        /// <summary>
        /// Builds a LocalMacGroupAccount or a LocalMacUserAccount according to isGroup, sets its
        /// names from the SystemConfig snapshot, and then hands the property map to ParseProperties
        /// through the LocalMacUserAccount type.
        /// </summary>
        private T CreateAccount<T>(CancellationToken cancellationToken, Dictionary<string, string> accountProperties,
            bool isGroup)
            where T : ILocalAccount
        {
            ILocalAccount account = null;
            // Any exception from construction or parsing is logged with the whole property map and
            // not rethrown. The caller gets null if construction failed, or the object as far as
            // it was set up if a later step failed.
            try
            {
                account = isGroup
                    ? new LocalMacGroupAccount(_scriptRunner, cancellationToken) as ILocalAccount
                    : new LocalMacUserAccount(_scriptRunner, cancellationToken);
                account.HostName = _systemConfig.HostName;
                account.MachineName = _systemConfig.ComputerName;
                ((LocalMacUserAccount) account).ParseProperties(accountProperties);
            }
            catch (Exception e)
            {
                var properties =
                    accountProperties.Select(kvp => kvp.Key + ":" + kvp.Value).ToArray();
                Logger.Exception(e, "Unable to correctly parse account details: " + string.Join(NewLine, properties));
            }

            // Callers in this class pair ILocalUserAccount with isGroup false and
            // ILocalGroupAccount with true, matching the object built.
            return (T) account;
        }

        #endregion
    }
}
