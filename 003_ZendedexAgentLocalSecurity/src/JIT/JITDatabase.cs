/*
 * Entity Framework Core context over a SQLite file that holds users and the managed pids recorded
 * for them. It also offers a lookup that checks whether a given user already has a managed pid for
 * a group.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;

namespace Zendedex.Agent.LocalSecurity.JIT
{

    /// <summary>
    /// https://github.com/Microsoft/azure-docs/blob/master/articles/asp-net-core/data/ef-rp/intro.md
    /// </summary>
    public class JITDatabase : DbContext
    {
        /// <summary>
        /// Set once in the constructor and read by OnConfiguring, so each instance stays bound to
        /// one file.
        /// </summary>
        public FileInfo DatabaseFile { get; private set; }

        #region Constructor
        /// <param name="filePath">path to the db file</param>
        public JITDatabase(string filePath)
        {
            DatabaseFile = new FileInfo(filePath);
        }
        #endregion

        public DbSet<User> Users { get; set; }
        public DbSet<ManagedPid> ManagedPids { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // FileInfo resolves a relative path against the process's current directory when it is
            // constructed, so FullName is absolute here.
            optionsBuilder.UseSqlite($"Filename={DatabaseFile.FullName}");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // PidId doesn't match EF Core's Id or <type>Id key convention, so both keys are
            // declared explicitly.
            modelBuilder.Entity<User>().HasKey(u => u.UserId);
            modelBuilder.Entity<ManagedPid>().HasKey(ap => ap.PidId);

            // Each managed pid belongs to one user through UserId; deleting a user cascades to its
            // managed pids.
            modelBuilder.Entity<ManagedPid>()
                .HasOne(ap => ap.User)
                .WithMany(u => u.ManagedPids)
                .HasForeignKey(ap => ap.UserId)
                .HasConstraintName("fk_Users")
                .OnDelete(DeleteBehavior.Cascade);
        }
        #region util

        /// <summary>
        /// Returns true when at least one row matches; Count() runs as a query in the database
        /// rather than in memory.
        /// </summary>
        public bool ManagedPidExists(string group, string user)
        {
            // Both names are compared case-insensitively (lower() in SQL). The User navigation
            // isn't explicitly included here; the join is made in SQL.
            return ManagedPids.Where(mp => mp.User.Name.ToLower() == user.ToLower() &&
                                                            mp.ManagedGroup.ToLower() == group.ToLower()).Count() > 0;
        }
        #endregion

    }
}
