/*
 * Turns the WorkerThreadBase lifecycle hooks into three public events, Starting, Working and
 * Ending. Each is raised with an argument object that carries no data, and nothing happens when
 * nobody subscribes. Working fires every time the base calls OnWork, and handlers run
 * synchronously inside that call.
 */
using System;
using Zendedex.Agent.Common.Serialization;
using Zendedex.Logging;

namespace Zendedex.Agent.Common.Threading
{
    public sealed class WorkerThread : WorkerThreadBase
    {
        public event EventHandler<WorkerThreadStartingEventArgs> Starting;

        private void OnStarting()
        {
            Starting?.Invoke(this, new WorkerThreadStartingEventArgs());
        }

        public event EventHandler<WorkerThreadEndingEventArgs> Ending;

        private void OnEnding()
        {
            Ending?.Invoke(this, new WorkerThreadEndingEventArgs());
        }

        public event EventHandler<WorkerThreadWorkingEventArgs> Working;

        private void OnWorking()
        {
            Working?.Invoke(this, new WorkerThreadWorkingEventArgs());
        }

        protected override void OnStart()
        {
            // Starting fires only after the base start logic has run.
            base.OnStart();
            OnStarting();
        }

        protected override void OnWork()
        {
            OnWorking();
        }

        protected override void OnStop()
        {
            // Ending fires before the base stop logic runs, mirroring Starting, which fires after
            // the base start logic.
            OnEnding();
            base.OnStop();
        }
    }

    public sealed class WorkerThreadWorkingEventArgs : EventArgs
    {
        public WorkerThreadWorkingEventArgs()
        {
        }
    }

    public sealed class WorkerThreadStartingEventArgs : EventArgs
    {
        public WorkerThreadStartingEventArgs()
        {
        }
    }

    public sealed class WorkerThreadEndingEventArgs : EventArgs
    {
        public WorkerThreadEndingEventArgs()
        {
        }
    }
}
