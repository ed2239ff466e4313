using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zendedex.Agent.DirectoryServices.Core
{
    /// <summary>
    /// Provides a task scheduler that ensures a maximum concurrency level while 
    /// running on dedicated background worker threads.
    /// </summary>
    public sealed class CustomTaskScheduler : System.Threading.Tasks.TaskScheduler, IDisposable
    {
        /// <summary>The list of tasks to be executed.</summary>
        private readonly ConcurrentDictionary<Guid, Task> _queueLookup = new ConcurrentDictionary<Guid, Task>();
        /// <summary>
        /// Work order for the workers; the task itself lives in _queueLookup under the same guid,
        /// so a guid whose entry was already removed by inlining is simply skipped.
        /// </summary>
        private readonly ConcurrentQueue<Guid> _queue = new ConcurrentQueue<Guid>();
        /// <summary>The maximum concurrency level allowed by this scheduler.</summary>
        private readonly int _maxParallelism;
        /// <summary>The worker threads that process queued tasks.</summary>
        private readonly Thread[] _workerThreads;
        /// <summary>
        /// Auto-reset wakes one worker per Set; the 100 ms wait timeout also lets idle workers poll
        /// the queue if a signal is consumed without work.
        /// </summary>
        private AutoResetEvent _newTasks = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset so that one Set releases every worker on Dispose; it is first in the wait
        /// array so WaitAny reports it ahead of pending work.
        /// </summary>
        private ManualResetEvent _terminate = new ManualResetEvent(false);
        /// <summary>The number of currently active tasks.</summary>
        private volatile int _concurrentTasks;
        public int ConcurrentTasks { get { return _concurrentTasks; } }

        private Action<Exception, string> _onException;
        public Action<Exception, string> OnException
        {
            get { return _onException; }
            set
            {
                _onException = value ?? throw new ArgumentNullException("value", "OnException cannot be null.");
            }
        }

        /// <summary>Initializes an instance of the CustomTaskScheduler class with the specified degree of parallelism.</summary>
        /// <param name="maxParallelism">The maximum degree of parallelism provided by this scheduler.</param>
        public CustomTaskScheduler(int maxParallelism)
        {
            if (maxParallelism > 1024 || maxParallelism < 1)
            {
                throw new ArgumentException("maxParallelism must be from 1 to 1024 inclusive", "maxParallelism");
            }

            _maxParallelism = maxParallelism;

            // Default handler swallows errors, so the field is never null and callers need no null
            // check.
            this._onException = (ex, method) =>
            {
                // Do nothing by default.
            };

            _workerThreads = new Thread[maxParallelism];
            for (int c = 0; c < maxParallelism; c++)
            {
                // Background threads so a scheduler that is never disposed does not keep the
                // process alive.
                _workerThreads[c] = new Thread(WorkerRun) { IsBackground = true };
                _workerThreads[c].Start();
            }
        }

        /// <summary>
        /// Initializes the scheduler with a parallelism of 4 tasks per processor,
        /// up to a maximum of 32.
        /// </summary>
        public CustomTaskScheduler() : this(Math.Min(Environment.ProcessorCount * 4, 32)) { }

        /// <summary>
        /// Each worker loops until terminate is signalled; exceptions from one pass are reported
        /// and the loop continues, so a bad task never kills a worker.
        /// </summary>
        private void WorkerRun()
        {
            try
            {
                WaitHandle[] waitHandles = new WaitHandle[] { _terminate, _newTasks };

                while (true)
                {
                    try
                    {
                        // Wait for a new item.
                        // Terminate flag gets highest priority.
                        if (WaitHandle.WaitAny(waitHandles, 100) == 0)
                        {
                            break;
                        }

                        ScheduleTasks();
                    }
                    catch (ThreadAbortException)
                    {
                        // Rethrown so the outer handler ends the thread quietly instead of
                        // reporting an abort as an error.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _onException(ex, "WorkerRun-Inner");
                    }
                }
            }
            catch (ThreadAbortException) { }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception ex)
            {
                _onException(ex, "WorkerRun");
            }
#pragma warning restore CA1031 // Do not catch general exception types
        }

        /// <summary>
        /// Runs queued tasks on the calling worker one after another while the active count is
        /// below the limit, waking another worker whenever work remains so idle threads share the
        /// queue.
        /// </summary>
        private void ScheduleTasks()
        {
            while (_concurrentTasks < _maxParallelism)
            {
                // Try to dequeue an item.
                if (!_queue.TryDequeue(out Guid guid))
                {
                    break;
                }

                // Try to spin off a new thread if we have thread available.
                // Assumes if task can't be spun off that it was not requeued.
                if (_queue.Count > 0 && (_maxParallelism - _concurrentTasks) > 0)
                {
                    _newTasks.Set();
                }

                // Fails when the task was already removed and run inline, in which case the guid
                // is dropped.
                if (_queueLookup.TryRemove(guid, out Task task))
                {
                    ExecuteTask(task);
                }
            }
        }

        private void ExecuteTask(Task task)
        {
            try
            {
                // Incremented before running so ScheduleTasks on other workers sees this slot as
                // taken; the finally always gives it back, even when the task fails.
                Interlocked.Increment(ref _concurrentTasks);

                try
                {
                    if (!TryExecuteTask(task))
                    {
                        // TryExecuteTask returns false when the task already ran or was cancelled;
                        // this is reported through OnException rather than lost.
                        throw new InvalidOperationException("Task execution failed");
                    }
                }
#pragma warning disable CA1031 // Do not catch general exception types
                catch (Exception ex)
                {
                    _onException(ex, "ExecuteTask");
                }
#pragma warning restore CA1031 // Do not catch general exception types
                finally
                {
                    Interlocked.Decrement(ref _concurrentTasks);
                }
            }
            catch (Exception) { }
        }


        /// <summary>Gets the tasks scheduled to this scheduler.</summary>
        /// <returns>An enumerable of all tasks queued to this scheduler.</returns>
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            return _queueLookup.Values;
        }

        /// <summary>Queues a task to the scheduler.</summary>
        /// <param name="task">The task to be executed.</param>
        protected override void QueueTask(Task task)
        {
            // Add the task to the list of tasks to be processed and signal the workers.
            Guid guid = Guid.NewGuid();

            // Lookup is written before the guid is enqueued so a worker that dequeues it always
            // finds the task.
            _queueLookup[guid] = task;
            _queue.Enqueue(guid);

            _newTasks.Set();
        }

        /// <summary>Determines whether a Task may be inlined.</summary>
        /// <param name="task">The task to be executed.</param>
        /// <param name="taskWasPreviouslyQueued">Whether the task was previously queued.</param>
        /// <returns>true if the task was successfully inlined; otherwise, false.</returns>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // If the task was previously queued, remove it from the queue
            if (taskWasPreviouslyQueued)
            {
                Guid? guid = null;
                // Linear search over queued tasks, so inlining a previously queued task costs time
                // proportional to the queue length.
                foreach (KeyValuePair<Guid, Task> kvp in _queueLookup)
                {
                    if (task == kvp.Value)
                    {
                        guid = kvp.Key;
                        break;
                    }
                }

                // If this fails, it's because it's been dequeued by a different thread already
                if (guid is null)
                {
                    return false;
                }

                // Removing the entry claims the task; the worker that later dequeues the guid
                // finds nothing and skips it, so the task never runs twice.
                if (!_queueLookup.TryRemove(guid.Value, out task))
                {
                    return false;
                }
            }

            // Try to run the task.
            return TryExecuteTask(task);
        }

        /// <summary>
        /// Signals all workers and waits up to 30 seconds (polling every 100 ms) for them to exit;
        /// handles are disposed only once they have, as a worker still running a task waits on them.
        /// </summary>
        public void Dispose()
        {
            _terminate?.Set();

            Stopwatch timer = Stopwatch.StartNew();
            while (_workerThreads.Count(t => t.IsAlive) != 0)
            {
                if (timer.ElapsedMilliseconds > 30000) // 30 seconds
                {
                    return;
                }

                Thread.Sleep(100);
            }

            ManualResetEvent terminate = _terminate;
            AutoResetEvent newTasks = _newTasks;

            // Fields are cleared before the handles are disposed.
            _newTasks = null;
            _terminate = null;

            terminate?.Dispose();
            newTasks?.Dispose();
        }
    }
}
