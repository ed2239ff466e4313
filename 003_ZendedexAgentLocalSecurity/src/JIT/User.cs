/*
 * Maps a row of the user table; ManagedPids is the inverse side of each ManagedPid's User link.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Zendedex.Agent.LocalSecurity.JIT
{
    /// <summary>
    /// Object mapping for User Table
    /// </summary>
    public class User
    {
        [Column("user_id")]
        public int UserId { get; set; }

        [Column("name")]
        public string Name { get; set; }

        public ICollection<ManagedPid> ManagedPids { get; set; }
    }
}
