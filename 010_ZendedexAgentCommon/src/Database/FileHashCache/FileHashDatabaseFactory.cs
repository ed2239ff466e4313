/*
 * Opens the file-hash cache under the agent's program-data folder, creating the folder and the
 * database schema on first use. The open context goes to the caller, who owns it and must dispose
 * it.
 */
using System.IO;
using Unity;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.Common.Database.FileHashCache
{
    /// <summary>
    /// Opens <c>&lt;ProgramData&gt;/FileHashCache/FileHashCache.db</c>.
    /// </summary>
    [Export(typeof(IFileHashDatabaseFactory))]
    public sealed class FileHashDatabaseFactory : IFileHashDatabaseFactory
    {
        /// <summary>
        /// Static, so every factory instance in the process shares the lock.
        /// </summary>
        private static readonly object CreateLock = new object();

        private readonly IAgentEnvironment _agentEnvironment;

        [InjectionConstructor]
        public FileHashDatabaseFactory(IAgentEnvironment agentEnvironment)
        {
            _agentEnvironment = agentEnvironment ?? throw new System.ArgumentNullException(nameof(agentEnvironment));
        }

        public IFileHashDatabase Create()
        {
            var directory = new DirectoryInfo(Path.Combine(_agentEnvironment.ProgramDataDirectory.FullName, "FileHashCache"));
            if (!directory.Exists) directory.Create();

            var db = new FileHashDatabase(new FileInfo(Path.Combine(directory.FullName, "FileHashCache.db")));
            try
            {
                // Agents open the database on several threads at once; only one may create it.
                lock (CreateLock) db.Database.EnsureCreated();
            }
            catch
            {
                // A failed create disposes the context before rethrowing, because the caller never
                // receives it.
                db.Dispose();
                throw;
            }
            return db;
        }
    }
}
