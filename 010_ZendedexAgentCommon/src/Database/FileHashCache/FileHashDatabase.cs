/*
 * Keeps the file-hash cache in an EF Core context over an SQLite file, with three tables linked by
 * cascading foreign keys: directory, then file item, then hash. Directories are matched by their
 * exact path text and files by directory id plus name. A file counts as current only while its
 * stored LastModified equals its last write time. Every write method calls SaveChanges itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Zendedex.Agent.Common.Database.FileHashCache
{
    /// <summary>
    /// The file-hash cache in an SQLite file (tables FileDirectory, FileItem, FileHash).
    /// </summary>
    public class FileHashDatabase : DbContext, IFileHashDatabase
    {
        public FileInfo DatabaseFile { get; private set; }

        public DbSet<FileDirectory> FileDirectories { get; set; }
        public DbSet<FileItem> FileItems { get; set; }

        public FileHashDatabase(FileInfo databaseFile)
        {
            DatabaseFile = databaseFile ?? throw new ArgumentNullException(nameof(databaseFile));
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite(new SqliteConnectionStringBuilder
            {
                DataSource = DatabaseFile.FullName,
                Pooling = false
            }.ToString());
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            var directory = modelBuilder.Entity<FileDirectory>();
            directory.ToTable("FileDirectory");
            // The unique index allows one row per path and serves the path lookups in
            // GetDirectoryId and IsLatestFileItemInDatabase.
            directory.HasIndex(d => d.Path).IsUnique();
            directory.HasMany(d => d.FileItems).WithOne(f => f.FileDirectory).HasForeignKey(f => f.FileDirectoryId).OnDelete(DeleteBehavior.Cascade);

            var item = modelBuilder.Entity<FileItem>();
            item.ToTable("FileItem");
            item.HasIndex(f => new { f.FileDirectoryId, f.Name });
            // Through this cascade, deleting a file item, as DeleteFileItem does, also deletes its
            // hashes.
            item.HasMany(f => f.FileHashes).WithOne(h => h.FileItem).HasForeignKey(h => h.FileItemId).OnDelete(DeleteBehavior.Cascade);

            var hash = modelBuilder.Entity<FileHash>();
            hash.ToTable("FileHash");
            hash.HasIndex(h => h.HashBase64);
        }

        public IEnumerable<FileItem> GetFileItemsForHashes(IEnumerable<string> hashes)
        {
            var values = (hashes ?? Enumerable.Empty<string>()).ToList();
            // Include loads every hash of each matching item, not only the hashes that matched;
            // null input gives an empty list.
            return FileItems.Include(f => f.FileHashes)
                .Where(f => f.FileHashes.Any(h => values.Contains(h.HashBase64)))
                .ToList();
        }

        public FileDirectory GetDirectoryById(int id) => FileDirectories.Find(id);

        public int GetDirectoryId(string path)
        {
            var directory = FileDirectories.FirstOrDefault(d => d.Path == path);
            if (directory == null)
            {
                // A path that does not exist on disk is still stored, with DateTime.MinValue as
                // its time.
                directory = new FileDirectory { Path = path, LastModified = Directory.Exists(path) ? Directory.GetLastWriteTime(path) : DateTime.MinValue };
                FileDirectories.Add(directory);
                // Saving at once makes the database assign the Id returned below; it also saves
                // any other pending changes of this context.
                SaveChanges();
            }
            return directory.Id;
        }

        public bool IsLatestFileItemInDatabase(string filePath, DateTime lastWriteTime, out FileItem fileItem, out FileDirectory fileDirectory)
        {
            fileItem = null;
            var directoryPath = Path.GetDirectoryName(filePath);
            fileDirectory = FileDirectories.FirstOrDefault(d => d.Path == directoryPath);
            if (fileDirectory == null) return false;

            var id = fileDirectory.Id;
            var name = Path.GetFileName(filePath);
            var stored = FileItems.Include(f => f.FileHashes).FirstOrDefault(f => f.FileDirectoryId == id && f.Name == name);
            // The times are compared exactly: a stored 10:00:00.000 against a write time of
            // 10:00:00.001 returns false, with fileDirectory still set.
            if (stored == null || stored.LastModified != lastWriteTime) return false;

            fileItem = stored;
            return true;
        }

        public void UpdateFileItem(FileItem fileItem)
        {
            if (fileItem == null) throw new ArgumentNullException(nameof(fileItem));

            // A tracked item, such as one returned by IsLatestFileItemInDatabase, needs only
            // SaveChanges.
            if (Entry(fileItem).State == EntityState.Detached)
            {
                var directoryId = fileItem.FileDirectory?.Id ?? fileItem.FileDirectoryId;
                // Other rows with the same directory and name are deleted, so the file keeps a
                // single item.
                FileItems.RemoveRange(FileItems.Where(f => f.FileDirectoryId == directoryId && f.Name == fileItem.Name && f.Id != fileItem.Id));
                // Id 0 means the item was never saved, so it is inserted; any other Id attaches
                // the item and marks it modified for an update.
                if (fileItem.Id == 0)
                    FileItems.Add(fileItem);
                else
                    FileItems.Update(fileItem);
            }
            SaveChanges();
        }

        public void DeleteFileItem(FileItem fileItem)
        {
            if (fileItem == null) throw new ArgumentNullException(nameof(fileItem));

            FileItems.Remove(fileItem);
            SaveChanges();
        }
    }
}
