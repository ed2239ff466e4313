/*
 * Opens the client item database for a registered agent, kept under a "ClientItems" folder in the
 * program data directory. Create first requires the shared agent state to hold both a TMS base URL
 * and a platform id. It then derives a name from the URL, creates the folder if needed and ensures
 * the database exists under a process-wide lock. On failure the partly built database is disposed
 * and the exception rethrown.
 */
using System;
using System.IO;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Database;
using Zendedex.Agent.Common.Exceptions;
using Zendedex.Agent.Common.Runtime;
using Unity;

namespace Zendedex.Agent.Database
{
    [Export(typeof(IClientItemDatabaseFactory))]
    public sealed class ClientItemDatabaseFactory : IClientItemDatabaseFactory
    {
        public IAgentState AgentState { get; private set; }

        public IAgentEnvironment AgentEnvironment { get; private set; }


        /// <summary>
        /// Static, so one lock is shared by every factory instance in the process.
        /// </summary>
        private static readonly object CreateLock = new object();

        [InjectionConstructor]
        public ClientItemDatabaseFactory(IAgentState agentState, IAgentEnvironment agentEnvironment) 
        {
            if (agentState == null) throw new ArgumentNullException(nameof(agentState));
            if (agentEnvironment == null) throw new ArgumentNullException(nameof(agentEnvironment));
            AgentState = agentState;
            AgentEnvironment = agentEnvironment;
        }

        public IClientItemDatabase Create()
        {
            // Either value missing throws NotRegisteredException before anything touches the disk.
            if (string.IsNullOrEmpty(AgentState.TmsBaseUrl) || !AgentState.PlatformId.HasValue) throw new NotRegisteredException();

            var uri = new Uri(AgentState.TmsBaseUrl);
            ClientItemDatabase db = null;
            try { 
                // For a base URL with host h and path /tms/, the value passed is "h/tms/". Scheme
                // and port are dropped, so URLs differing only in those give the same value.
                db = new ClientItemDatabase(AgentState.PlatformId.Value, uri.Host + uri.PathAndQuery, new DirectoryInfo(Path.Combine(AgentEnvironment.ProgramDataDirectory.FullName, "ClientItems")));
                if (!db.DatabaseFile.Directory.Exists) db.DatabaseFile.Directory.Create();
                // Agents open the database on several threads at once; only one may create it.
                lock (CreateLock) db.Database.EnsureCreated();
            }
            catch (Exception)
            {
                // db is still null if the constructor itself threw, hence the null-conditional
                // call.
                db?.Dispose();
                throw;
            }

            return db;
        }
    }
}
