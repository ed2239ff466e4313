/*
 * Runs a callback at a given time, once or repeatedly, on System.Threading timers, and keeps each
 * live task in a static dictionary keyed by task id. Schedule wraps the callbacks in handler
 * containers, cancels any task with the same id, registers the new one and starts its timer. Each
 * tick runs the callback, passes any exception to the error handler, then either removes a
 * one-shot task or moves NextRun forward by the period. Cancel disposes the timer and removes the
 * entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Zendedex.Agent.TaskScheduler
{
	/// <summary>
	/// A NextRun of DateTime.MinValue marks the task as one-shot, which the timer callback uses to
	/// decide whether to remove it.
	/// </summary>
	public class ScheduledTask
	{
	    public Timer Timer { get; internal set; }
        internal TimeSpan Period { get; set; }
        internal ITypedHandlerContainer Callback { get; set; }
        internal ITypedHandlerContainer ErrorCallback { get; set; }

		public string TaskId { get; private set; }

        public DateTime NextRun { get; set; }
	    public DateTime StartTime { get; set; }
        public ScheduledTask()
		{
		    // The default id is a new GUID formatted as 32 digits without hyphens.
		    TaskId = Guid.NewGuid().ToString("N");
		}

		public ScheduledTask(string taskId)
		{
			TaskId = taskId;
		}
	}

    /// <summary>
    /// Adapts a two-argument action to ITypedHandlerContainer. With a null handler, both Invoke
    /// overloads do nothing; the one-argument form passes default(T2) as the second value.
    /// </summary>
    public class DoubleTypedHandlerContainer<T1, T2> : ITypedHandlerContainer
    {
        private readonly Action<T1, T2> _handler;

        public DoubleTypedHandlerContainer(Action<T1, T2> handler)
        {
            _handler = handler;
        }

        public void Invoke(object obj)
        {
	        _handler?.Invoke((T1) obj, default(T2));
        }

        public void Invoke(object obj1, object obj2)
        {
	        _handler?.Invoke((T1) obj1, (T2) obj2);
        }
    }

    public class Scheduler
    {
		public static ConcurrentDictionary<string, ScheduledTask> Tasks { get; private set; } = new ConcurrentDictionary<string, ScheduledTask>();

		/// <summary>
		/// One-shot form with no error handler and a zero period.
		/// </summary>
		public static ScheduledTask Schedule<T>(string taskId, Action<T> callback, T state, DateTime when)
		{
            return Schedule<T>(taskId, callback, null, state, when, TimeSpan.Zero);
		}

        public static ScheduledTask Schedule<T>(string taskId, Action<T> callback, Action<T,Exception> onError, T state, DateTime when, TimeSpan period)
        {
            // The delay uses the local clock. For example, a time five seconds ahead gives a
            // five-second due time.
            TimeSpan timeDiff = when - DateTime.Now;
            if (timeDiff < TimeSpan.Zero)
            {
                // A run that fell due while nothing was scheduled (e.g. the service was off) runs at once.
                timeDiff = TimeSpan.Zero;
            }
            DateTime nextRun = DateTime.MinValue;
            // A zero or negative period leaves NextRun at MinValue, making the task one-shot. For
            // example, a 10-minute period with a start time 3 minutes in the past gives a zero
            // delay and NextRun set to now; after the first run, NextRun becomes now plus 10
            // minutes.
            if (period.TotalMilliseconds > 0)
            {
                nextRun = DateTime.Now.Add(timeDiff);
            }
            var scheduledTask = new ScheduledTask(taskId) { StartTime = when, NextRun = nextRun, Period = period, Callback = new TypedHandlerContainer<T>(callback), ErrorCallback = new DoubleTypedHandlerContainer<T,Exception>(onError)};
            // Cancelling first means scheduling an existing id replaces the old task and stops its
            // timer.
            Cancel(scheduledTask.TaskId);
            Tasks.TryAdd(scheduledTask.TaskId, scheduledTask);
            // The task object is passed as the timer state, while the callback argument comes from
            // the captured state parameter.
            scheduledTask.Timer = new Timer((timerTask) =>
            {
                var dueTask = (ScheduledTask)timerTask;
                try
                {
                    dueTask.Callback?.Invoke(state);
                }
                catch (Exception ex)
                {
	                dueTask.ErrorCallback?.Invoke(state, ex);
                }

                if (dueTask.NextRun == DateTime.MinValue)
                {
                    RemoveScheduledTask(dueTask);
                }
                else
                {
                    // NextRun is bookkeeping only; the timer's own period drives the actual
                    // firing.
                    dueTask.NextRun = dueTask.NextRun.Add(dueTask.Period);
                }
            }, scheduledTask, timeDiff, period);
            return scheduledTask;
        }


        public static void Cancel(string taskId)
        {
            ScheduledTask task;
            if (Tasks.TryGetValue(taskId, out task))
            {
                RemoveScheduledTask(task);
            }
        }

        private static void RemoveScheduledTask(ScheduledTask taskState)
        {
            if (taskState.Timer != null)
            {
                taskState.Timer.Dispose();
                taskState.Timer = null;
            }
            // Removes the entry only if the stored value is this very instance, so a newer task
            // registered under the same id is left in place.
            Tasks.TryRemove(new KeyValuePair<string, ScheduledTask>(taskState.TaskId, taskState));
        }
    }
}
