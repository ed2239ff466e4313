/*
 * Context handed to entry importers: it exposes the outer import context plus cancellation,
 * look-ahead settings, a task scheduler with StartTask, logging and the domain's directory entry.
 */
using System.Threading;
using System.Threading.Tasks;
using Zendedex.DirectoryServices.Clients;
using Zendedex.DirectoryServices.Logging;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    public interface IDirectoryImporterContext
    {
        IDirectoryImportContext ImportContext { get; }
        /// <summary>
        /// Same shape as EnsureRelatedEntryDelegate, minus the context parameter, which is this
        /// object.
        /// </summary>
        int? EnsureRelatedEntry(IDirectoryEntry entry);
        CancellationToken Cancel { get; }
        ImporterLookAheadSettings LookAheadSettings { get; }
        System.Threading.Tasks.TaskScheduler TaskScheduler { get; }
        Task<T> StartTask<T>(System.Func<T> taskFunc);
        LogDelegate Log { get; }
        IDirectoryEntry DomainDirectoryEntry { get; }
    }
}
