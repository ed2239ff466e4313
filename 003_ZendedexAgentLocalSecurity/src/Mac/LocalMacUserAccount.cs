using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.PropertyLists;
using Zendedex.Agent.LocalSecurity.Accounts;

namespace Zendedex.Agent.LocalSecurity.Mac
{
    /// <summary>
    /// Represents a Mac user account.
    /// </summary>
    public class LocalMacUserAccount : ILocalUserAccount
    {
        private const string RealNameProperty = "RealName";
        private const string RecordNameProperty = "RecordName";
        private const string UniqueIdProperty = "UniqueID";
        private const string PolicyDataProperty = "dsAttrTypeNative:accountPolicyData";
        private const string UserIsDisabledProperty = "isDisabled";

        private string _sid;
        private int? _rid;
        private AccountFlags? _flags;

        /// <summary>
        /// Constructor
        /// </summary>
        public LocalMacUserAccount(IMacScriptRunner scriptRunner, CancellationToken? cancellationToken = null)
        {
            // Null scriptRunner is rejected; an omitted token becomes CancellationToken.None.
            ScriptRunner = scriptRunner ?? throw new ArgumentNullException(nameof(scriptRunner));
            CancellationToken = cancellationToken ?? CancellationToken.None;
            RealName = AccountName = string.Empty;
            MachineName = HostName = string.Empty;
        }

        /// <summary>
        /// The token to allow cancellation of blocking/slow operations.
        /// </summary>
        protected CancellationToken CancellationToken { get; }

        /// <summary>
        /// The script running object that allows you to execute arbitrary scripts on the local account.
        /// </summary>
        protected IMacScriptRunner ScriptRunner { get; }

        /// <summary>
        /// The unique AD Id (internal AD value used to identify the object).
        /// </summary>
        public int? UniqueId { get; set; }

        /// <summary>
        /// Host name for the machine.
        /// </summary>
        public string HostName { get; set; }

        /// <summary>
        /// Net Bios name for the machine.
        /// </summary>
        public string MachineName { get; set; }

        /// <summary>
        /// Account name.
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// The real (display) name of the account.
        /// </summary>
        public string RealName { get; set; }

        /// <summary>
        /// The SID for the user.
        /// </summary>
        public string Sid
        {
            get
            {
                // An empty or whitespace SID is not cached, so an account with no SID runs the
                // script again on every read.
                if (!string.IsNullOrWhiteSpace(_sid)) return _sid;
                _sid = RetrieveSid();
                return _sid;
            }
            // A null assignment is stored as empty, so the next read triggers retrieval again.
            set => _sid = value?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Indicates whether this account is built-in (not modifiable).
        /// </summary>
        public bool IsBuiltIn { get; set; }

        /// <summary>
        /// The flags for the account.  Depending on the implementation, this could be lazily retrieved.  If you're calling it in a loop
        /// or repeatedly, you should store the value locally.
        /// </summary>
        public virtual AccountFlags Flags
        {
            get
            {
                if (_flags.HasValue)
                    return _flags.Value;

                // A null result falls back to NormalAccount and is cached, so later reads run no
                // script.
                _flags = RetrieveFlags() ?? AccountFlags.NormalAccount;
                return _flags.Value;
            }
            set => _flags = value;
        }

        /// <summary>
        /// The relative ID for the account.  Depending on the implementation, this could be lazily retrieved.  If you're calling it in
        /// a loop or repeatedly, you should store the value locally.
        /// </summary>
        public int? RelativeId
        {
            get
            {
                // A failed parse stays null and is retried on the next read.
                if (_rid.HasValue) return _rid;
                _rid = RetrieveRid();
                return _rid;
            }
            set => _rid = value;
        }

        /// <summary>
        /// The last password change date and time.
        /// </summary>
        public DateTime? LastPasswordChange { get; set; }

        /// <summary>
        /// Returns the function RID/ID based sid retrieval.
        /// </summary>
        protected virtual Func<CancellationToken, int, string> SidRetrievalFunctionById
        {
            get { return ScriptRunner.GetSidForUserById; }
        }

        /// <summary>
        /// Returns the function for name based sid retrieval.
        /// </summary>
        protected virtual Func<CancellationToken, string, string> SidRetrievalFunctionByName
        {
            get { return ScriptRunner.GetSidForUser; }
        }

        private string RetrieveSid()
        {
            // The numeric ID is preferred when known; otherwise the lookup goes by account name.
            var sid = UniqueId.HasValue
                ? SidRetrievalFunctionById.Invoke(CancellationToken, UniqueId.Value)
                : SidRetrievalFunctionByName.Invoke(CancellationToken, AccountName);

            sid = sid?.Trim();
            // The script's "no SID found" text is treated as no SID.
            return string.IsNullOrWhiteSpace(sid) || sid.Equals("no SID found") ? string.Empty : sid;
        }

        private int? RetrieveRid()
        {
            var sid = Sid;
            // The RID is the segment after the last dash. For example, "S-1-5-21-1-2-3-501" gives
            // 501.
            var lastDashIndex = sid.LastIndexOf('-');

            // An empty SID gives -1, and a leading dash gives 0; both yield no RID.
            if (lastDashIndex <= 0) return null;
            if (!uint.TryParse(sid.Substring(lastDashIndex + 1), out var ridUint))
            {
                return null;
            }

            // Values above int.MaxValue wrap to negative numbers in this cast.
            return (int)ridUint;
        }

        private AccountFlags? RetrieveFlags()
        {
            var flags = AccountFlags.Script | AccountFlags.NormalAccount;

            // A failed policy query is logged and the base flags are still returned, so lookup
            // failures never propagate.
            try
            {
                var properties = ScriptRunner.GetEffectivePasswordPolicyForUser(CancellationToken, AccountName);
                if (properties != null)
                {
                    var disabled = GetPropertyValue(properties, UserIsDisabledProperty);
                    // Only the exact value "1" marks the account as disabled.
                    if (!string.IsNullOrWhiteSpace(disabled) && disabled.Equals("1", StringComparison.OrdinalIgnoreCase))
                        flags |= AccountFlags.AccountDisabled;
                }
            }
            catch (Exception exception)
            {
                Logger.Error($"Unable to get effective policy for user {AccountName}. {exception.Message}.");
            }

            return flags;
        }

        /// <summary>
        /// Parses account properties from <paramref name="accountProperties"/>.
        /// </summary>
        /// <param name="accountProperties"></param>
        public virtual void ParseProperties(IDictionary<string, string> accountProperties)
        {
            if (accountProperties == null)
                throw new ArgumentNullException(nameof(accountProperties));

            if (accountProperties.ContainsKey(RecordNameProperty))
            {
                var recordName = GetPropertyValue(accountProperties, RecordNameProperty);
                var tokens = recordName.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // The first token is the account name, while any token that starts with "BUILTIN"
                // marks the account as built-in.
                AccountName = tokens[0];
                IsBuiltIn = tokens.Any(n => n.StartsWith("BUILTIN", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                var properties = string.Join(
                    Environment.NewLine + "\t",
                    accountProperties.Select(kvp => kvp.Key + ", " + kvp.Value));
                Logger.Verbose($"No record name was found in data for user. Properties: \r\n\t{properties}");
            }

            RealName = GetPropertyValue(accountProperties, RealNameProperty);
            UniqueId = GetPropertyIntValue(accountProperties, UniqueIdProperty);

            if (!string.IsNullOrWhiteSpace(GetPropertyValue(accountProperties, PolicyDataProperty)))
            {
                LastPasswordChange = ExtractLastPasswordChangeTime(accountProperties[PolicyDataProperty]);
            }
        }

        /// <summary>
        /// Returns the Property value from the properties, if available.
        /// </summary>
        protected string GetPropertyValue(IDictionary<string, string> properties, string propertyName)
        {
            // Missing keys give empty strings; a present null value would throw on Trim.
            return properties.ContainsKey(propertyName) ? properties[propertyName].Trim() : string.Empty;
        }

        /// <summary>
        /// Returns the Property value from the properties, if available, as an int?.
        /// </summary>
        protected int? GetPropertyIntValue(IDictionary<string, string> properties, string propertyName)
        {
            var value = GetPropertyValue(properties, propertyName);
            if (!string.IsNullOrWhiteSpace(value) && int.TryParse(value, out var result))
                return result;

            return null;
        }

        private static DateTime? ExtractLastPasswordChangeTime(string accountPolicyData)
        {
            try
            {
                var plistData = PropertyList.Parse(accountPolicyData.Trim());

                // The value is seconds since the Unix epoch, for example 86400 means 1970-01-02
                // 00:00 UTC, and the result is converted to local time.
                var passwordLastSetTime = plistData.GetValueForKey("passwordLastSetTime", 0.0);
                // A missing key defaults to 0.0, which yields the epoch itself.
                var passwordLastSetTimeDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                passwordLastSetTimeDate = passwordLastSetTimeDate.AddSeconds(passwordLastSetTime);
                return passwordLastSetTimeDate.ToLocalTime();
            }
            catch (Exception exception)
            {
                // A parse failure is logged and leaves the date as null.
                Logger.Error($"Unable to parse account policy data: {accountPolicyData}. {exception.Message}.");
                return null;
            }
        }
    }
}
