using System;
using System.Threading;
using Elderen.Diagnostics;

namespace Zendedex.Agent.Common.Threading
{
    /// <summary>
    /// A background thread that does its work every <see cref="WorkInterval"/>, or at once when
    /// <see cref="RunWorkNow"/> is called, until it is stopped.
    /// </summary>
    public abstract class WorkerThreadBase : IDisposable
    {
        private readonly AutoResetEvent _workNow = new AutoResetEvent(false);
        private readonly ManualResetEvent _stopRequested = new ManualResetEvent(false);
        private Thread _thread;

        public TimeSpan WorkInterval { get; set; } = Timeout.InfiniteTimeSpan;

        public void Start()
        {
            _stopRequested.Reset();
            _thread = new Thread(Run) { IsBackground = true, Name = GetType().Name };
            _thread.Start();
        }

        public void RunWorkNow() => _workNow.Set();

        public void RequestStop() => _stopRequested.Set();

        /// <summary>Asks the thread to stop and waits for it up to <paramref name="timeoutMs"/>.</summary>
        public bool Stop(int timeoutMs)
        {
            RequestStop();
            return _thread == null || _thread.Join(timeoutMs);
        }

        public void Dispose()
        {
            RequestStop();
        }

        protected virtual void OnStart() { }

        protected virtual void OnWork() { }

        protected virtual void OnStop() { }

        private void Run()
        {
            OnStart();
            var handles = new WaitHandle[] { _stopRequested, _workNow };
            while (WaitHandle.WaitAny(handles, WorkInterval) != 0)
            {
                try
                {
                    OnWork();
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Unhandled error in worker thread \"{0}\".", _thread.Name);
                }
            }
            OnStop();
        }
    }
}
