namespace Zendedex.Agent.ApplicationControl.Database.Model
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Encapsulates an action to pass to the parent for external reporting
    /// </summary>
    public class AcAction
    {
        /// <summary>
        /// AcAction Id in local database cache
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// List of FileHash entries
        /// </summary>
        public virtual ICollection<AcActionFileHash> FileHashes { get; set; }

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
            // Reads the stored string on every access. Null or unparsable text yields Guid.Empty
            // rather than throwing.
            get
            {
                Guid ret;
                Guid.TryParse(this.PolicyIdStr, out ret);
                return ret;
            }
            // Stores the 36-character hyphenated form, which fits the char(38) column configured
            // for it.
            set { this.PolicyIdStr = value.ToString(); }
        }
        /// <summary>
        /// PolicyId as a string for sqlite to store it.
        /// </summary>
        public string PolicyIdStr { get; set; }

        /// <summary>
        /// Date that actions were applied (UTC)
        /// </summary>
        public DateTime ActionsAppliedUTC { get; set; }
        /// <summary>
        /// Unique guid identifying the Event to which this Action applies
        /// </summary>
        public Guid EventId {
            // Null or unparsable EventIdStr reads as Guid.Empty. A record not yet tagged for a
            // report therefore reports Guid.Empty here.
            get
            {
                Guid ret;
                Guid.TryParse(this.EventIdStr, out ret);
                return ret;
            }
            // This never writes null, not even for Guid.Empty. Only a direct write of null to
            // EventIdStr puts a record back into the pending set read by GetEventsToReport.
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
        public AcAction() { }

        /// <summary>
        /// This constructor does not fill Id or FileHashes.
        /// </summary>
        /// <param name="FilePath">FilePath</param>
        /// <param name="UserSid">UserSid</param>
        /// <param name="PolicyId">PolicyId</param>
        /// <param name="ActionsAppliedUTC">ActionsAppliedUTC</param>
        /// <param name="EventId">Event Id</param>
        /// <param name="CommandLine">CommandLine</param>
        public AcAction(string FilePath, string UserSid, System.Guid PolicyId, System.DateTime ActionsAppliedUTC, System.Guid EventId, string CommandLine)
        {
            // Id stays 0 until the database assigns it. FileHashes stays null until attached or
            // loaded.
            this.FilePath = FilePath;
            this.UserSid = UserSid;
            this.PolicyId = PolicyId;
            this.ActionsAppliedUTC = ActionsAppliedUTC;
            this.EventId = EventId;
            this.CommandLine = CommandLine;
        }
    }
}
