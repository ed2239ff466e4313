/*
 * Runs an inner enumeration on a dedicated thread and hands its items to the consuming thread
 * through a concurrent queue, so production can run ahead of consumption up to a look-ahead bound.
 * Each GetEnumerator call builds an enumerator that starts its own thread at once and invokes the
 * factory afresh under the caller's captured execution context. The producer enqueues items or
 * captured exceptions and signals an auto-reset event. MoveNext drains the queue and reports the
 * end only after the completion event is set. Exceptions surface in order, when Current is read.
 * Dispose stops the producer, joins its thread, then releases the handles.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Zendedex.Agent.DirectoryServices.Core
{
    public sealed class AsyncEnumerable<T> : IEnumerable<T>
    {
        private readonly Func<IEnumerable<T>> _inner;
        private readonly int _maxLookAhead;
        private readonly CancellationToken _cancel;

        /// <summary>
        /// The default int.MaxValue makes the look-ahead check at the queue count never true, so
        /// production is unbounded unless a smaller limit is given.
        /// </summary>
        public AsyncEnumerable(Func<IEnumerable<T>> inner, int maxLookAhead = int.MaxValue, CancellationToken cancel = default(CancellationToken))
        {
            _inner = inner;
            _maxLookAhead = maxLookAhead;
            _cancel = cancel;
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The enumerator starts its thread in its constructor, so enumeration begins here, not
            // on the first MoveNext.
            return new AsyncEnumerator(_inner, _maxLookAhead, _cancel);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public sealed class AsyncEnumerator : IEnumerator<T>
        {
            private readonly int _maxLookAhead;
            private readonly ExecutionContext _context;
            private readonly Func<IEnumerable<T>> _innerFunc;
            private readonly Thread _thread;
            private readonly CancellationToken _cancel;
            private IEnumerator<T> _inner;
            private readonly ConcurrentQueue<AsyncEnumeratorEntry> _queue = new ConcurrentQueue<AsyncEnumeratorEntry>();
            private readonly AutoResetEvent _more = new AutoResetEvent(false);
            private readonly ManualResetEvent _terminate = new ManualResetEvent(false);
            private readonly ManualResetEvent _complete = new ManualResetEvent(false);
            /// <summary>
            /// -1 is an infinite wait for WaitOne, so MoveNext blocks until the producer signals
            /// instead of timing out.
            /// </summary>
            private readonly int _maxWait = -1;
            /// <summary>
            /// Before the first MoveNext, Current returns default(T) from this placeholder entry.
            /// </summary>
            private AsyncEnumeratorEntry _current = new AsyncEnumeratorEntry(default(T), null);

            public AsyncEnumerator(Func<IEnumerable<T>> inner, int maxLookAhead, CancellationToken cancel)
            {
                _innerFunc = inner;
                _maxLookAhead = maxLookAhead;
                _cancel = cancel;
                // Captured on the constructing thread so the factory and the inner enumeration run
                // with the caller's execution context, such as async locals.
                _context = ExecutionContext.Capture();
                _thread = new Thread(DoAsyncEnum);
                _thread.Start();
            }

            private void DoAsyncEnum()
            {
                try
                {
                    ExecutionContext.Run(_context, _ =>
                    {
                        // The factory runs on the worker thread; an exception from it falls to the
                        // outer catch and is queued for the consumer.
                        _inner = _innerFunc().GetEnumerator();
                        while (true)
                        {
                            try
                            {
                                // Cancellation and the Dispose signal are checked only between
                                // items, before each inner MoveNext.
                                _cancel.ThrowIfCancellationRequested();
                                if (_terminate.WaitOne(0)) break;
                                // Example with a limit of 64: at 64 queued items one more is
                                // produced, making 65, then the producer sleeps 1 ms per pass
                                // until the consumer drains below that.
                                if (_queue.Count > _maxLookAhead)
                                {
                                    Thread.Sleep(1);
                                    continue;
                                }
                                if (!_inner.MoveNext()) break;
                                _queue.Enqueue(new AsyncEnumeratorEntry(_inner.Current, null));
                            }
                            catch (OperationCanceledException ex)
                            {
                                // Cancellation is queued as an error entry and ends production.
                                _queue.Enqueue(new AsyncEnumeratorEntry(default(T), ex));
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Other exceptions are queued, but the loop goes on to the inner
                                // enumerator's next MoveNext.
                                _queue.Enqueue(new AsyncEnumeratorEntry(default(T), ex));
                            }
                            finally
                            {
                                // Runs on every pass, including the look-ahead sleep and break
                                // paths, so a blocked MoveNext wakes and re-checks the queue.
                                _more.Set();
                            }
                        }
                    }, null);
                }
                catch (Exception ex)
                {
                    _queue.Enqueue(new AsyncEnumeratorEntry(default(T), ex));
                }
                finally
                { 
                    // Completion is set before the final signal, so a consumer woken by it sees
                    // completion on its next check.
                    _complete.Set();
                    _more.Set();
                }
            }

            public void Dispose()
            {
                _terminate.Set();
                // Blocks until the producer notices the terminate event, which happens only after
                // the current inner MoveNext returns.
                _thread.Join();
                _more.Dispose();
                _complete.Dispose();
                // Disposed only after the thread has exited, so it is never disposed
                // mid-enumeration; it is null if the factory never produced it.
                _inner?.Dispose();
                _terminate.Dispose();
                _context.Dispose();
            }

            /// <summary>
            /// Once completion is seen, the loop makes one more dequeue attempt, so items queued
            /// just before completion are still returned; only a second empty dequeue gives false.
            /// </summary>
            public bool MoveNext()
            {
                AsyncEnumeratorEntry entry;
                var completed = false;
                while (!_queue.TryDequeue(out entry))
                {
                    if (completed) return false;
                    if (_complete.WaitOne(0)) completed = true;
                    else if (!_more.WaitOne(_maxWait)) throw new TimeoutException("Timed out waiting for inner enumerable.");
                }
                _current = entry;
                return true;
            }

            public void Reset()
            {
                throw new NotSupportedException("Async enumerator doesn't support reset");
            }

            /// <summary>
            /// Throws AsyncEnumeratorException wrapping a captured error, so failures appear where
            /// the item is read rather than in MoveNext.
            /// </summary>
            public T Current => _current.ValueChecked;

            object IEnumerator.Current => _current.ValueChecked;

            /// <summary>
            /// Pairs a produced value with an optional exception; error entries carry default(T).
            /// </summary>
            private struct AsyncEnumeratorEntry
            {
                public T Value { get; }
                public Exception Exception { get; }

                public T ValueChecked
                {
                    get
                    {
                        if (Exception != null) throw new AsyncEnumeratorException("Inner enumerable exception: " + Exception.Message, Exception);
                        return Value;
                    }
                }

                public AsyncEnumeratorEntry(T value, Exception exception)
                {
                    Value = value;
                    Exception = exception;
                }
            }
        }
    }
}
