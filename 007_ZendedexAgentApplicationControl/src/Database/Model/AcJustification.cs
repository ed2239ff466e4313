namespace Zendedex.Agent.ApplicationControl.Database.Model
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Encapsulates a justification to pass to the parent for external reporting
    /// </summary>
    public class AcJustification
    {
        /// <summary>
        /// AcJustification Id in local database cache
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// List of FileHash entries
        /// </summary>
        public virtual ICollection<AcJustificationFileHash> FileHashes { get; set; }

        /// <summary>
        /// File path to the file this event applies to
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// User Sid that is doing the action
        /// </summary>
        public string UserSid { get; set; }

        /// <summary>
        /// Policy id to which this action applies
        /// </summary>
        public Guid PolicyId
        {
            // Null or unparsable PolicyIdStr reads as Guid.Empty instead of throwing.
            get
            {
                Guid ret;
                Guid.TryParse(this.PolicyIdStr, out ret);
                return ret;
            }
            set { this.PolicyIdStr = value.ToString(); }
        }
        /// <summary>
        /// PolicyId as a string for sqlite to store it.
        /// </summary>
        public string PolicyIdStr { get; set; }

        /// <summary>
        /// The justification that led to worker approval or automatic approval
        /// of this action.
        /// </summary>
        public string Justification { get; set; }

        /// <summary>
        /// Date that actions were applied (UTC)
        /// </summary>
        public DateTime ActionsAppliedUTC { get; set; }
        /// <summary>
        /// Unique guid identifying the Event to which this Action applies
        /// </summary>
        public Guid EventId {
            // Null EventIdStr, meaning not yet tagged, reads as Guid.Empty.
            get
            {
                Guid ret;
                Guid.TryParse(this.EventIdStr, out ret);
                return ret;
            }
            // This never stores null, so it cannot return a justification to the pending set. Only
            // writing null to EventIdStr does that.
            set { this.EventIdStr = value.ToString(); }
        }
        /// <summary>
        /// EventId as a string for sqlite to store it.
        /// </summary>
        public string EventIdStr { get; set; }

        /// <summary>
        /// The command line that launched this action.
        /// </summary>
        public string CommandLine { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public AcJustification() { }

        /// <summary>
        /// This constructor does not fill Id or FileHashes.
        /// </summary>
        /// <param name="FilePath">FilePath</param>
        /// <param name="UserSid">UserSid</param>
        /// <param name="PolicyId">PolicyId</param>
        /// <param name="Justification">Justification</param>
        /// <param name="ActionsAppliedUTC">ActionsAppliedUTC</param>
        /// <param name="EventId">Event Id</param>
        /// <param name="CommandLine">CommandLine</param>
        public AcJustification(string FilePath, string UserSid, System.Guid PolicyId, string Justification, System.DateTime ActionsAppliedUTC, System.Guid EventId, string CommandLine)
        {
            this.FilePath = FilePath;
            this.UserSid = UserSid;
            this.PolicyId = PolicyId;
            this.Justification = Justification;
            this.ActionsAppliedUTC = ActionsAppliedUTC;
            this.EventId = EventId;
            this.CommandLine = CommandLine;
        }
    }
}
