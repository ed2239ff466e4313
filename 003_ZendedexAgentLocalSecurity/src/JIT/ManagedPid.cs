/*
 * Maps a row of the managed pid table, linked to its owning User through UserId as configured in
 * JITDatabase.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Zendedex.Agent.LocalSecurity.JIT
{
    /// <summary>
    /// Object mapping for user association table
    /// </summary>
    public class ManagedPid
    {
        [Column("pid_id")]
        public int PidId { get; set; }

        [Column("pid")]
        public int Pid { get; set; }

        [Column("user_id")]
        public int UserId { get; set; }

        public User User { get; set; }

        [Column("managed_group")]
        public string ManagedGroup { get; set; }

        /// <summary>
        /// Stored in the flags column but exposed as Options.
        /// </summary>
        [Column("flags")]
        public int Options { get; set; }

        [Column("when_to_remove")]
        public int WhenToRemove { get; set; }
    }
}
