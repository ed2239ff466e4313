/*
 * Imports one domain. It writes the domain id first, imports the domain entry itself, then walks
 * every search result and hands each one to the importer chosen for its schema class. The
 * per-entry Import reuses an id already written to the current page, and otherwise uses
 * ProcessedIds to choose a full import the first time a Guid is seen and a minimum one after that.
 * Entry importers reach related entries through DirectoryImporterContext.EnsureRelatedEntry, which
 * re-enters this path as a required association. Optional async look-ahead loads entries on a
 * CustomTaskScheduler ahead of use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zendedex.Agent.DirectoryServices.Core;
using Zendedex.Agent.DirectoryServices.Export;
using Zendedex.Data.Contracts.Agent.DirectoryServices;
using Zendedex.Data.Contracts.Agent.DirectoryServices.DirectoryClasses;
using Zendedex.DirectoryServices.Clients;
using Zendedex.DirectoryServices.Logging;

namespace Zendedex.Agent.DirectoryServices.Importers
{
    [Export(typeof(IDirectoryImporter))]
    public sealed class DirectoryImporter : IDirectoryImporter
    {
        private readonly IDirectoryEntryImporterProvider _impprov;

        public DirectoryImporter(IDirectoryEntryImporterProvider impprov)
        {
            _impprov = impprov ?? throw new ArgumentNullException(nameof(impprov));
        }

        /// <summary>
        /// Order matters: an id the writer already holds for this Guid on the current page is
        /// returned first. Otherwise a Guid seen for the first time is marked and fully imported. A
        /// Guid seen before gets a minimum import only when it is a required association, and null
        /// otherwise. For example, a group imported as a search result and later reached as a
        /// member gets a minimum import; the same group appearing again as a search result is
        /// skipped.
        /// </summary>
        private int? Import(string schemaClassName, IDirectoryEntry entry, DirectoryClassMapping mappings,
            bool isRequiredAssociation, IDirectoryImporterContext context)
        {
            var currentid = context.ImportContext.Writer.GetCurrentPageEntry(entry.Guid);
            if (currentid.HasValue)
            {
                return currentid;
            }

            var processed = context.ImportContext.ProcessedIds.Contains(entry.Guid);
            if (!processed)
            {
                context.ImportContext.ProcessedIds.Add(entry.Guid);
            }

            var isminimum = processed;

            if (!isRequiredAssociation && isminimum)
                return default;

            var importer = _impprov.GetImporter(context.ImportContext.DnsName, schemaClassName);
            return importer.Import(entry, mappings, isminimum, context);
        }

        /// <summary>
        /// Returns null when the class has no mapping or anything fails. Failures go to
        /// OnImportEntryFailed with whatever path and entry are known, and the finally disposes any
        /// entry that was obtained.
        /// </summary>
        private int? Import(string schemaClassName, string path, bool isRequiredAssociation,
            Func<IDirectoryEntry> getDirectoryEntry, IDirectoryImporterContext context)
        {
            IDirectoryEntry entry = null;
            try
            {
                // The entry is fetched only when path or class name must be read from it, or once
                // mappings exist, so unmapped search results never load an entry (one the async
                // look-ahead loaded already is taken, so that the finally below disposes it).
                if (string.IsNullOrEmpty(path))
                {
                    entry = getDirectoryEntry();
                    path = entry.Path;
                }

                if (string.IsNullOrEmpty(schemaClassName))
                {
                    entry = entry ?? getDirectoryEntry();
                    schemaClassName = entry.SchemaClassName;
                }

                // A class with no mapping is not imported at all.
                var mappings = context.ImportContext.ImportConfiguration.GetMappings(schemaClassName);
                if (mappings is null)
                {
                    if (context.LookAheadSettings.UseAsyncLookAhead) entry = entry ?? getDirectoryEntry();
                    return default;
                }

                entry = entry ?? getDirectoryEntry();
                return Import(schemaClassName, entry, mappings, isRequiredAssociation, context);
            }
            catch (Exception ex)
            {
                context.ImportContext.OnImportEntryFailed(path, entry, ex);
                return default;
            }
            finally
            {
                entry?.Dispose();
            }
        }

        /// <summary>
        /// An empty path and class name make the inner Import read both from the given entry.
        /// Passing true means an entry already processed still gets a minimum import and an id.
        /// </summary>
        private int? EnsureRelatedEntry(IDirectoryEntry entry, IDirectoryImporterContext context)
        {
            return Import(string.Empty, string.Empty, true, () => entry, context);
        }

        private void ImportDomain(IDirectoryEntry domain, IDirectoryImporterContext context)
        {
            var importer = _impprov.GetImporter(context.ImportContext.DnsName, domain.SchemaClassName);
            importer.Import(domain, null, false, context);
        }
        /// <summary>
        /// Per-run context handed to entry importers. It adds the cancellation token, look-ahead
        /// settings, task scheduler and domain entry, and routes EnsureRelatedEntry back into this
        /// importer.
        /// </summary>
        private sealed class DirectoryImporterContext : IDirectoryImporterContext, IDisposable
        {
            public IDirectoryImportContext ImportContext { get; set; }
            public EnsureRelatedEntryDelegate EnsureRelatedEntryFunc { get; set; }
            public CancellationToken Cancel { get; set; }

            public ImporterLookAheadSettings LookAheadSettings { get; set; }

            public System.Threading.Tasks.TaskScheduler TaskScheduler { get; set; }

            /// <summary>
            /// Only the look-ahead paths call this, and TaskScheduler is set only when look-ahead
            /// is enabled.
            /// </summary>
            public Task<T> StartTask<T>(Func<T> taskFunc)
            {
                return Task<T>.Factory.StartNew(taskFunc, Cancel, TaskCreationOptions.None, TaskScheduler);
            }

            public LogDelegate Log => ImportContext.Log;

            public IDirectoryEntry DomainDirectoryEntry
            {
                get; set;
            }

            public int? EnsureRelatedEntry(IDirectoryEntry entry)
            {
                return EnsureRelatedEntryFunc(entry, this);
            }

            /// <summary>
            /// Disposes the scheduler only when it is a CustomTaskScheduler, which is the only kind
            /// Import assigns.
            /// </summary>
            public void Dispose()
            {
                (TaskScheduler as Core.CustomTaskScheduler)?.Dispose();
            }
        }

        /// <summary>
        /// Per-result failures are logged and the loop moves on. Cancellation is checked after each
        /// result and ends the run early.
        /// </summary>
        public void Import(IDirectorySearcher searcher, ImporterLookAheadSettings lookAheadSettings,
            CancellationToken cancel,
            IDirectoryImportContext context)
        {
            if (searcher == null) throw new ArgumentNullException(nameof(searcher));
            if (context == null) throw new ArgumentNullException(nameof(context));

            using var ictx = new DirectoryImporterContext
            {
                ImportContext = context,
                EnsureRelatedEntryFunc = EnsureRelatedEntry,
                LookAheadSettings = lookAheadSettings,
                Cancel = cancel,
                DomainDirectoryEntry = searcher.Domain
            };

            // MaxTotalLookAhead is handed to the scheduler that runs every look-ahead task, both
            // root and member.
            if (lookAheadSettings.UseAsyncLookAhead)
                ictx.TaskScheduler = new Core.CustomTaskScheduler(lookAheadSettings.MaxTotalLookAhead);

            // The domain id is written before any entry, including the domain entry itself.
            context.Writer.WriteDomainId(context.DomainId, context.DnsName);

            // The domain entry goes straight to its importer in full mode, bypassing the page and
            // ProcessedIds checks.
            ImportDomain(searcher.Domain, ictx);

            IEnumerable<(string Path, string SchemaClassName, Func<IDirectoryEntry> GetDirectoryEntry)> enumerable;
            if (ictx.LookAheadSettings.UseAsyncLookAhead)
                enumerable = new AsyncEnumerable<(string Path, string SchemaClassName, Func<IDirectoryEntry> GetDirectoryEntry)>(() =>
                    searcher.FindAll().Select(result =>
                    {
                        var path = result.Path;
                        var scn = result.SchemaClassName;
                        // The entry is loaded and its Guid read inside the task.
                        var task = ictx.StartTask(() =>
                        {
                            var found = result.GetDirectoryEntry();
                            _ = found.Guid;
                            return found;
                        });
                        // Up to MaxRootLookAhead search results have their entries loaded ahead;
                        // task.Result blocks until that entry is ready.
                        return (path, scn, (Func<IDirectoryEntry>)(() => task.Result));
                    }), ictx.LookAheadSettings.MaxRootLookAhead, ictx.Cancel);
            else
                enumerable = searcher.FindAll()
                    .Select(result =>
                    {
                        var path = result.Path;
                        var scn = result.SchemaClassName;
                        // Synchronous mode: the entry is loaded only if the inner Import calls
                        // this delegate.
                        var del = new Func<IDirectoryEntry>(result.GetDirectoryEntry);
                        return (path, scn, del);
                    });

            foreach (var (pth, scn, getdirentry) in enumerable)
            {
                // Keeps a value for the failure message even if pth is never assigned.
                var name = "unknown";
                try
                {
                    name = pth;

                    Import(scn, pth, false, getdirentry, ictx);
                    // On cancellation the method returns before SendIfFull for the current result.
                    if (cancel.IsCancellationRequested) return;
                    // Called after every result so the writer can send once its page is full.
                    context.Writer.SendIfFull();
                }
                catch (Exception ex)
                {
                    context.OnImportEntryFailed(name, null, ex);
                }
            }
        }
    }
}
