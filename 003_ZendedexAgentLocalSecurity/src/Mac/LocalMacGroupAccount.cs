using System;
using System.Collections.Generic;
using System.Threading;
using Zendedex.Agent.LocalSecurity.Accounts;

namespace Zendedex.Agent.LocalSecurity.Mac
{
    /// <summary>
    /// Represents a Mac group account.
    /// </summary>
    public class LocalMacGroupAccount : LocalMacUserAccount, ILocalGroupAccount
    {
        private const string GroupMembershipProperty = "GroupMembership";
        private const string PrimaryGroupIdProperty = "PrimaryGroupID";

        /// <summary>
        /// Constructor
        /// </summary>
        public LocalMacGroupAccount(IMacScriptRunner scriptRunner, CancellationToken? cancellationToken = null)
            : base(scriptRunner, cancellationToken)
        {
            // The override is a plain auto-property, so group flags are never looked up lazily and
            // start without NormalAccount.
            Flags = AccountFlags.Script;
        }

        /// <summary>
        /// Returns the function for ID based group sid retrieval.
        /// </summary>
        protected override Func<CancellationToken, int, string> SidRetrievalFunctionById
        {
            // Groups resolve their SID through the group scripts, for both the by-ID and by-name
            // lookups.
            get { return ScriptRunner.GetSidForGroupById; }
        }

        /// <summary>
        /// Returns the function for name based group sid retrieval.
        /// </summary>
        protected override Func<CancellationToken, string, string> SidRetrievalFunctionByName
        {
            get { return ScriptRunner.GetSidForGroup; }
        }

        /// <summary>
        /// The flags for the group.
        /// </summary>
        public override AccountFlags Flags { get; set; }

        /// <summary>
        /// The members of the group.
        /// </summary>
        public string Members { get; set; }

        /// <summary>
        /// Parses group properties from <paramref name="accountProperties"/>.
        /// </summary>
        /// <param name="accountProperties"></param>
        public override void ParseProperties(IDictionary<string, string> accountProperties)
        {
            // The base parse sets UniqueId from UniqueID; it is then overwritten with
            // PrimaryGroupID, which becomes null if that property is missing.
            base.ParseProperties(accountProperties);
            // Members is the raw trimmed membership string and is not split into names.
            Members = GetPropertyValue(accountProperties, GroupMembershipProperty);
            UniqueId = GetPropertyIntValue(accountProperties, PrimaryGroupIdProperty);
        }
    }
}
