using Microsoft.EntityFrameworkCore;
using System.IO;
using System.Linq;
using Zendedex.Agent.Common.Database.FileHashCache;
using Zendedex.Agent.ApplicationControl.Database.Model;

using Elderen.Diagnostics;
using System;
using System.Collections.Generic;

namespace Zendedex.Agent.ApplicationControl.Database
{
    /// <summary>
    /// Uses an SQlite database to store ACS events in a local database file.
    /// </summary>
    public class AcsEventDatabase : DbContext
    {
        /// <summary>
        /// The database file in use.
        /// </summary>
        public FileInfo DatabaseFile { get; private set; }
        /// <summary>
        /// A DbSet that holds AcActions, actions that the driver takes because of an event.
        /// </summary>
        public DbSet<AcAction> AcActions { get; set; }
        /// <summary>
        /// A DbSet that holds file hashes for AcActions.
        /// </summary>
        public DbSet<AcActionFileHash> AcActionFileHashes { get; set; }
        /// <summary>
        /// A DbSet that holds AcFiles, that belong to the bundle on AcActions and AcJustifications.
        /// </summary>
        public DbSet<AcFile> AcFiles { get; set; }

        /// <summary>
        /// A DbSet that holds AcJustifications, indications to the driver that a user requested
        /// the ability to execute a binary, and whether they got approval to do so.
        /// </summary>
        public DbSet<AcJustification> AcJustifications { get; set; }
        /// <summary>
        /// A DbSet that holds file hashes for AcJustifications.
        /// </summary>
        public DbSet<AcJustificationFileHash> AcJustificationFileHashes { get; set; }

        /// <summary>
        /// A constructor taking a path to a database file to construct.
        /// </summary>
        /// <param name="filePath">Local database filename, ie. "mydatabase.db" or "/etc/mydatabase.db" or "C:\\local-db\\mydatabase.db"</param>
        public AcsEventDatabase(string filePath)
        {
            // Only the path is recorded. The file is opened when EF first connects through
            // OnConfiguring.
            this.DatabaseFile = new FileInfo(filePath);
        }
        /// <summary>
        /// https://docs.microsoft.com/en-us/dotnet/api/microsoft.entityframeworkcore.dbcontext.onconfiguring?view=efcore-2.2
        /// </summary>
        /// <param name="optionsBuilder"></param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.UseSqlite(string.Format("Filename={0}",
                this.DatabaseFile.FullName));
        /// <summary>
        /// https://www.learnentityframeworkcore.com/configuration/fluent-api/
        /// </summary>
        /// <param name="modelBuilder"></param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // AcAction Configuration
            modelBuilder.Entity<AcAction>()
                .ToTable("AcAction");
            // The Guid wrappers are ignored so only the string columns persist. As a result,
            // queries on PolicyId or EventId cannot run in SQL.
            modelBuilder.Entity<AcAction>()
                .Ignore(ci => ci.PolicyId);
            modelBuilder.Entity<AcAction>()
                .Ignore(ci => ci.EventId);
            modelBuilder.Entity<AcAction>()
                .HasKey(ci => ci.Id);
            modelBuilder.Entity<AcAction>()
                .Property(ci => ci.FilePath)
                .HasColumnName("FilePath")
                .HasColumnType("char(256)")
                .HasMaxLength(256);
            modelBuilder.Entity<AcAction>()
                .Property(ci => ci.UserSid)
                .HasColumnName("UserSid")
                .HasColumnType("char(256)")
                .HasMaxLength(256);
            // char(38) fits a 36-character GUID, including the braced 38-character form.
            modelBuilder.Entity<AcAction>()
                .Property(ci => ci.PolicyIdStr)
                .HasColumnName("PolicyId")
                .HasColumnType("char(38)")
                .HasMaxLength(38);
            modelBuilder.Entity<AcAction>()
                .Property(ci => ci.ActionsAppliedUTC)
                .HasColumnName("ActionsAppliedUTC")
                .HasColumnType("timestamp");
            modelBuilder.Entity<AcAction>()
                .Property(ci => ci.EventIdStr)
                .HasColumnName("EventId")
                .HasColumnType("char(38)")
                .HasMaxLength(38);
            modelBuilder.Entity<AcAction>()
                .Property(ci => ci.CommandLine)
                .HasColumnName("CommandLine")
                .HasColumnType("char(256)")
                .HasMaxLength(256);

            // AcActionFileHash Configuration
            modelBuilder.Entity<AcActionFileHash>()
                .ToTable("AcActionFileHash");
            // A hash row must have its parent action. Deleting the action also deletes its hashes.
            modelBuilder.Entity<AcActionFileHash>()
                .HasOne(fh => fh.AcActionItem)
                .WithMany(a => a.FileHashes)
                .HasForeignKey(fh => fh.AcActionId)
                .IsRequired(true)
                .OnDelete(DeleteBehavior.Cascade);

            // AcJustification Configuration
            modelBuilder.Entity<AcJustification>()
                .ToTable("AcJustification");
            modelBuilder.Entity<AcJustification>()
                .Ignore(ci => ci.PolicyId);
            modelBuilder.Entity<AcJustification>()
                .Ignore(ci => ci.EventId);
            modelBuilder.Entity<AcJustification>()
                .HasKey(ci => ci.Id);
            modelBuilder.Entity<AcJustification>()
                .Property(ci => ci.FilePath)
                .HasColumnName("FilePath")
                .HasColumnType("char(256)")
                .HasMaxLength(256);
            modelBuilder.Entity<AcJustification>()
                .Property(ci => ci.UserSid)
                .HasColumnName("UserSid")
                .HasColumnType("char(256)")
                .HasMaxLength(256);
            modelBuilder.Entity<AcJustification>()
                .Property(ci => ci.PolicyIdStr)
                .HasColumnName("PolicyId")
                .HasColumnType("char(38)")
                .HasMaxLength(38);
            modelBuilder.Entity<AcJustification>()
                .Property(ci => ci.Justification)
                .HasColumnName("Justification")
                .HasColumnType("char(4096)")
                .HasMaxLength(4096);
            modelBuilder.Entity<AcJustification>()
                .Property(ci => ci.ActionsAppliedUTC)
                .HasColumnName("ActionsAppliedUTC")
                .HasColumnType("timestamp");
            modelBuilder.Entity<AcJustification>()
                .Property(ci => ci.EventIdStr)
                .HasColumnName("EventId")
                .HasColumnType("char(38)")
                .HasMaxLength(38);
            modelBuilder.Entity<AcJustification>()
                .Property(ci => ci.CommandLine)
                .HasColumnName("CommandLine")
                .HasColumnType("char(256)")
                .HasMaxLength(256);

            // AcJustificationFileHash Configuration
            modelBuilder.Entity<AcJustificationFileHash>()
                .ToTable("AcJustificationFileHash");
            // Required parent with cascade delete. Removing a justification also removes its hash
            // rows.
            modelBuilder.Entity<AcJustificationFileHash>()
                .HasOne(fh => fh.AcJustificationItem)
                .WithMany(a => a.FileHashes)
                .HasForeignKey(fh => fh.AcJustificationId)
                .IsRequired(true)
                .OnDelete(DeleteBehavior.Cascade);

            // AcFile Configuration
            modelBuilder.Entity<AcFile>()
                .ToTable("AcFiles");
            // The path is the key, so one row exists per path. Adding a path that is already
            // stored fails on save. rowid is not mapped as a key.
            modelBuilder.Entity<AcFile>()
                .HasKey(ci => ci.FilePath);
            modelBuilder.Entity<AcFile>()
                .Property(ci => ci.FilePath)
                .HasColumnName("FilePath")
                .HasColumnType("char(1024)")
                .HasMaxLength(1024);
            modelBuilder.Entity<AcFile>()
                .Property(ci => ci.Bundle)
                .HasColumnName("Bundle")
                .HasColumnType("int");
            modelBuilder.Entity<AcFile>()
                .Property(ci => ci.Processed)
                .HasColumnName("Processed")
                .HasColumnType("int");
        }

        /// <summary>
        /// Puts every action and justification tagged with guidEvent back into the pending state.
        /// The next Get…ToReport call then picks them up under a new id.
        /// </summary>
        public void ClearEventsToReport(Guid guidEvent)
        {
            // EventId is ignored in the model, so SQL cannot filter on it. AsEnumerable loads the
            // whole table and filters in memory.
            var actions = AcActions.AsEnumerable().Where(a => a.EventId == guidEvent);

            var numCleared = 0;
            foreach (var action in actions)
            {
                // Writes EventIdStr directly because the EventId setter can never produce null.
                action.EventIdStr = null;
                this.AcActions.Update(action);
                ++numCleared;
            }
            var justifications = AcJustifications.AsEnumerable().Where(a => a.EventId == guidEvent);
            foreach (var justif in justifications)
            {
                justif.EventIdStr = null;
                this.AcJustifications.Update(justif);
                ++numCleared;
            }

            Logger.Verbose($"Cleared stored event id {guidEvent} on {numCleared} events.");

            // A single save covers both tables. Nothing is written if it throws.
            SaveChanges();
        }

        /// <summary>
        /// Permanently removes records tagged with guidEvent. Their hash rows go with them by
        /// cascade.
        /// </summary>
        public void DeleteEventsToReport(Guid guidEvent)
        {
            // Filters in memory for the same reason as ClearEventsToReport: EventId has no column.
            var actions = AcActions.AsEnumerable().Where(a => a.EventId == guidEvent);

            var numDeleted = 0;
            foreach (var action in actions)
            {
                AcActions.Remove(action);
                ++numDeleted;
            }
            var justifications = AcJustifications.AsEnumerable().Where(a => a.EventId == guidEvent);
            foreach (var justif in justifications)
            {
                AcJustifications.Remove(justif);
                ++numDeleted;
            }

            Logger.Verbose($"Deleting {numDeleted} stored events for event {guidEvent}");

            // Cascade deletes of hash rows happen on this save. Any failure leaves the tagged
            // records in place.
            SaveChanges();
        }

        /// <summary>
        /// Get a set of AcActions, for an event.
        /// </summary>
        /// <param name="guidEvent">The guid of the event to get AcActions for.</param>
        /// <returns>A set of AcActions, for an event.</returns>
        public IEnumerable<AcAction> GetEventsToReport(Guid guidEvent)
        {
            // Records are collected into a set so the caller gets the tagged records even after
            // the query is consumed.
            var allEvents = new HashSet<AcAction>();
            // Eagerly load the FileHashes.
            AcActionFileHashes
                .Load();
            // Get actions that aren't attached to an event id yet.
            var newActions = AcActions
                .Where(a => a.EventIdStr == null);

            // Assign them the event id.
            foreach (var action in newActions)
            {
                // Tagging removes the action from the pending set. A second call with another id
                // does not return it again.
                action.EventId = guidEvent;
                AcActions.Update(action);
                allEvents.Add(action);
            }

            // Tags are persisted only here. If the save fails, the tracked objects carry the id
            // but the rows stay pending.
            SaveChanges();

            return allEvents;
        }

        /// <summary>
        /// Tags every untagged justification with guidEvent and returns them with their hashes.
        /// Same rules as GetEventsToReport.
        /// </summary>
        public IEnumerable<AcJustification> GetJustificationsToReport(Guid guidEvent)
        {
            var allEvents = new HashSet<AcJustification>();
            // Eagerly load the FileHashes.
            AcJustificationFileHashes
                .Load();
            // Get justifications that aren't attached to an event id yet.
            var newJustifications = AcJustifications
                .Where(a => a.EventIdStr == null);

            // Assign them the event id.
            foreach (var justification in newJustifications)
            {
                // After this, only ClearEventsToReport makes the record pending again.
                justification.EventId = guidEvent;
                AcJustifications.Update(justification);
                allEvents.Add(justification);
            }

            // A single save persists all tags. Nothing is tagged in storage on failure.
            SaveChanges();

            return allEvents;
        }

        /// <summary>
        /// Get a set of AcFiles which the parent has not processed.
        /// </summary>
        /// <returns>A set of AcFiles to process</returns>
        public IEnumerable<AcFile> GetFilesToReport()
        {
            // Returns files with Processed 0 and marks them 1, so each file is handed out once.
            // Nothing here resets the flag.
            var allFiles = new HashSet<AcFile>();

            // Get Files that have not been processed yet
            var newFiles = AcFiles
                .Where(a => a.Processed == 0);

            // Mark them as processed.
            foreach (var file in newFiles)
            {
                // 1 marks the file as handed out. Any non-zero value excludes it from later calls.
                file.Processed = 1;
                AcFiles.Update(file);
                allFiles.Add(file);
            }

            // If this save fails, the files stay at 0 in storage and are returned again on the
            // next call.
            SaveChanges();

            return allFiles;
        }
    }
}
