/*
 * Runs task instances that the server assigns to this agent. Start launches two background loops
 * that share one cancellation token. PollServer wakes on a timer or when the agent registers,
 * fetches pending instances, reports the new ones as Scheduled, and starts one Task for each.
 * ReportTaskStatus wakes every 30 seconds, or when a task finishes, sends the collected statuses
 * and drops the entries it reported. The _pendingTasks dictionary, keyed by instance ID, is shared
 * by the loops and the running tasks, and it keeps an instance from being started twice while it
 * is tracked.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Elderen.Data.Contracts.Agent;
using Elderen.Data.Contracts.Agent.Services;
using Elderen.Diagnostics;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.Commands;
using Zendedex.Logging;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.ServiceModel;

namespace Zendedex.Agent.TaskExecution
{
    public sealed class TaskExecutionEngine : IAgentHosted, IDisposable
    {
        private CancellationTokenSource _tokenSource;
        private Task _pollForInstancesTask;
        /// <summary>
        /// An entry is added before its task starts. It is removed once its status is reported, or
        /// after five failed report attempts.
        /// </summary>
        private ConcurrentDictionary<Guid, PendingTaskInstance> _pendingTasks = new ConcurrentDictionary<Guid, PendingTaskInstance>();
        private readonly IAgentRegistrationFactory _clientFactory;
        /// <summary>
        /// Evaluated on every poll wait, so a changed configured value applies to the next wait. A
        /// value outside 30 seconds to 24 hours, or a read that throws and leaves 0, falls back to
        /// 5 minutes: 10000 becomes 300000, while 60000 is kept.
        /// </summary>
        public int PollIntervalMs
        {
            get
            {
                int configInterval = 0;
                try
                {
                    configInterval = _config.ServerPollIntervalMs;
                }
                catch (Exception ex)
                {                    
                    _log.Exception(ex, "Error reading polling interval from configuration.");
                }
                if (configInterval < 30000 || configInterval > 86400000)
                    configInterval = 300000; // 5 min default                         
                return configInterval;
            }
        }

        private readonly ITaskExecutionEngineConfiguration _config;
        private readonly IClientCommandRunner _commandRunner;
        private readonly IAgentController _agentController;
        private readonly IApplicationLog _log;
        /// <summary>
        /// Set when the agent registers, to cut the poll wait short. Because it resets
        /// automatically, one signal releases one extra poll.
        /// </summary>
        private AutoResetEvent _runNowEvent = new AutoResetEvent(false);
        private Task _reportStatusTask;
        private ConcurrentQueue<TaskExecutionInstanceStatus> _pendingTaskStatus = new ConcurrentQueue<TaskExecutionInstanceStatus>();
        /// <summary>
        /// RunTask sets this after it stores a status, so the status is reported without waiting
        /// out the 30 second timeout.
        /// </summary>
        private AutoResetEvent _reportStatusNowEvent = new AutoResetEvent(false);

        public TaskExecutionEngine(ITaskExecutionEngineConfiguration config, IAgentRegistrationFactory clientFactory, 
            IClientCommandRunner commandRunner, IAgentController agentController, IApplicationLog log)
        {
            _config = config;
            _clientFactory = clientFactory;
            _commandRunner = commandRunner;
            _agentController = agentController ?? throw new ArgumentNullException(nameof(agentController));
            _log = log;
        }

        /// <summary>
        /// Both loops read _tokenSource.Token when they run, so RequestStop or Stop cancels them
        /// together.
        /// </summary>
        public void Start()
        {
            _tokenSource = new CancellationTokenSource();
            _pollForInstancesTask = Task.Factory.StartNew(() => PollServer(_tokenSource.Token));
            _reportStatusTask = Task.Factory.StartNew(() => ReportTaskStatus(_tokenSource.Token));
        }

        public void RequestStop()
        {
            Logger.Info("Stopping task execution engine...");
            _tokenSource?.Cancel();
        }

        /// <summary>
        /// Waits up to timeoutMs in total for both loops and every tracked task, but does not force
        /// any of them to end. If a waited task faulted or was canceled, WaitAll throws an
        /// AggregateException, which is only logged here.
        /// </summary>
        public void Stop(int timeoutMs)
        {
            RequestStop();
            
            try
            {
                Task.WaitAll(new[] { _pollForInstancesTask, _reportStatusTask }.Concat(_pendingTasks.Values.Select(npt => npt.Task)).ToArray(), timeoutMs);
            }
            catch (Exception ex)
            {
                //ignore
                Logger.Exception(ex, "Error waiting for pending task threads.");
            }
        }

        private void OnAgentRegistered(object sender, RegisteredEventArgs args)
        {
            _runNowEvent?.Set();
        }

        /// <summary>
        /// A status report is sent on every wake, including the cancel wake at index 0. Statuses
        /// stored just before shutdown therefore get one last send before the loop breaks. A
        /// timeout also triggers a report.
        /// </summary>
        private void ReportTaskStatus(CancellationToken cancellationToken)
        {
            try
            {
                var waitHandles = new WaitHandle[]
                {
                    cancellationToken.WaitHandle,
                    _reportStatusNowEvent
                };
                while (true)
                {
                    try
                    {
                        var waitReason = WaitHandle.WaitAny(waitHandles, 30000);

                        ReportTaskStatus();

                        if (waitReason == 0)
                            break;
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, "Error in report task status thread.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error starting report task status thread.");
            }
        }

        /// <summary>
        /// Takes a snapshot of the entries that have a Status and sends them in one call; on
        /// success every one of them is removed. If the send throws, each entry's Retries goes up,
        /// and an entry is dropped on the fifth failure, when Retries reaches 5.
        /// </summary>
        private void ReportTaskStatus()
        {
            List<PendingTaskInstance> trackingTasks = new List<PendingTaskInstance>();
            try
            {
                trackingTasks.AddRange(_pendingTasks.Values.Where(pt => pt.Status != null));
                if (trackingTasks.Count > 0)
                {
                    var client = _clientFactory.Create();
                    client.NotifyTaskStatus(AgentState.Id, trackingTasks.Select(tr => tr.Status).ToArray());
                    foreach (var tt in trackingTasks)
                    {
                        _pendingTasks.TryRemove(tt.Instance.InstanceId, out _);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, TraceEventType.Error, "Error reporting task status.");
                foreach (var tt in trackingTasks)
                {
                    if (++tt.Retries > 4)
                    {
                        Logger.Error("Failed to report status for task instance {0}.", tt.Instance.InstanceId);
                        _pendingTasks.TryRemove(tt.Instance.InstanceId, out _);
                    }
                }
            }
        }


        /// <summary>
        /// Listens to Registered for as long as the loop runs and unsubscribes in finally. The
        /// first poll comes only after a wait. A cancel, index 0, ends the loop without polling. An
        /// agent that is not registered skips the server call but keeps looping.
        /// </summary>
        private void PollServer(CancellationToken cancellationToken)
        {
            try
            {
                _agentController.Registered += OnAgentRegistered;
                var waitHandles = new WaitHandle[]
                {
                    cancellationToken.WaitHandle,
                    _runNowEvent
                };
                while (true)
                {
                    try
                    {
                        var waitReason = WaitHandle.WaitAny(waitHandles, PollIntervalMs);

                        if (waitReason == 0)
                            break;

                        if (_agentController.IsRegistered )
                            RunPendingTasks(cancellationToken);
                        else
                            Logger.Verbose("Not polling for tasks because the agent is not registered.");
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, "Exception caught polling server for tasks.");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error starting up task execution engine worker.");
            }
            finally
            {
                _agentController.Registered -= OnAgentRegistered;
            }
        }

        /// <summary>
        /// Communication failures are logged as warnings with the deeper HTTP cause appended:
        /// message "X" whose HttpRequestException has an inner message "Y" logs "X Y.". Other
        /// errors are logged as exceptions. Neither ends the poll loop.
        /// </summary>
        private void RunPendingTasks(CancellationToken cancellationToken)
        {
            try
            {
                var pendingInstances = GetLatestPendingTasksFromServer();
                if (pendingInstances.Any())
                {
                    try
                    {
                        List<PendingTaskExecutionInstance> tasksToStart = new List<PendingTaskExecutionInstance>();
                        // Instances that are already tracked are skipped. A task that is still
                        // running, or still waiting to be reported, is not started again when the
                        // server lists it again.
                        tasksToStart.AddRange(pendingInstances.Where(pt => !_pendingTasks.ContainsKey(pt.InstanceId)));
                        var client = _clientFactory.Create();

                        // All new instances are reported as Scheduled in one call before any of
                        // them starts. If this call throws, none is added to the dictionary, so a
                        // later poll can pick them up again.
                        client.NotifyTaskStatus(AgentState.Id, tasksToStart.Select(pt =>
                            new TaskExecutionInstanceStatus
                                        {
                                                CommandId = pt.CommandId, 
                                                ExceptionMessage = null, 
                                                InstanceId = pt.InstanceId,
                                                InstanceState = RemoteTaskInstanceState.Scheduled 
                                        }).ToArray());

                        

                        foreach (var pendingTask in tasksToStart)
                        {
                            try
                            {
                                var pendingTaskInstance = new PendingTaskInstance()
                                {
                                    Instance = pendingTask,
                                    StartedTime = DateTimeOffset.Now
                                };
                                // The task is created unstarted and stored before Start. RunTask
                                // looks up this entry to attach its status, and it cannot run
                                // ahead of the insert.
                                pendingTaskInstance.Task = new Task(() => RunTask(pendingTask, cancellationToken), cancellationToken);
                                _pendingTasks[pendingTask.InstanceId] = pendingTaskInstance;
                                pendingTaskInstance.Task.Start();
                            }
                            catch (Exception ex)
                            {
                                Logger.Exception(ex, "Error starting pending task {0}.", pendingTask.InstanceId);
                            }
                        }
                    }  
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, "Error starting {0} pending tasks from the server.", pendingInstances.Count());
                    }
                }
            }
            catch (System.ServiceModel.CommunicationException cmex)
            {
                string exmessage = cmex.Message;
                if (cmex.InnerException is System.Net.Http.HttpRequestException)
                {
                    if (cmex.InnerException.InnerException != null)
                    {
                        exmessage += " " + cmex.InnerException.InnerException.Message + ".";
                    }
                }
                Logger.Warning("Unable to get pending tasks from the server: " + exmessage);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, "Error getting pending tasks from the server.");
            }
        }

        private IEnumerable<PendingTaskExecutionInstance> GetLatestPendingTasksFromServer()
        {
            return _clientFactory.Create().GetPendingTaskExecutionInstances(AgentState.Id);
        }

        /// <summary>
        /// Runs the command on another task and blocks on it, then turns the outcome into a status.
        /// Success gives Completed with the runner's output. Cancellation, and any other failure,
        /// gives Canceled with a message. The status is attached to the tracked entry and the
        /// report event is set; if the entry is gone, the status is dropped.
        /// </summary>
        private void RunTask(PendingTaskExecutionInstance taskToRun, CancellationToken cancellationToken)
        { 
            var trackingStatus = new TaskExecutionInstanceStatus()
            {
                CommandId = taskToRun.CommandId,
                ExceptionMessage = null,
                InstanceId = taskToRun.InstanceId
            };

            var commandTask = Task.Factory.StartNew(() =>
                {
                    Logger.Info("Running task instance {0}, client command {1}.", taskToRun.InstanceId, taskToRun.CommandId);
                    var results = _commandRunner.Run(taskToRun.CommandId, taskToRun.Input, cancellationToken);
                    trackingStatus.InstanceState = RemoteTaskInstanceState.Completed;
                    trackingStatus.OutputValues = results;
                }
                , cancellationToken);
            try
            {
                commandTask.Wait();
            }
            catch (Exception ex)
            {
                var aex = ex as AggregateException;
                // A canceled command task makes Wait throw an AggregateException that holds a
                // TaskCanceledException. Only the first inner exception is checked.
                if (aex != null && aex.InnerExceptions.Any() && aex.InnerExceptions[0] is TaskCanceledException)
                {
                    trackingStatus.InstanceState = RemoteTaskInstanceState.Canceled;
                    trackingStatus.ExceptionMessage = "The task was canceled";
                    Logger.Warning("Task {0} was canceled.", taskToRun.InstanceId);
                }
                else
                {
                    trackingStatus.InstanceState = RemoteTaskInstanceState.Canceled;
                    trackingStatus.ExceptionMessage = ex.Message;
                    Logger.Exception(ex, $"Failure scheduling task: {taskToRun.InstanceId}.");
                }

            }

            if (_pendingTasks.TryGetValue(taskToRun.InstanceId, out PendingTaskInstance matchingPendingTasks))
            {
                matchingPendingTasks.Status = trackingStatus;
                _reportStatusNowEvent?.Set();
            }
        }

        /// <summary>
        /// Disposes the token source and both events without stopping the loops, which wait on
        /// these handles. Stop comes first.
        /// </summary>
        public void Dispose()
        {
            _tokenSource?.Dispose();
            _runNowEvent?.Dispose();
            _reportStatusNowEvent?.Dispose();
        }

        /// <summary>
        /// Mutable tracking record. Status stays null until RunTask finishes, and ReportTaskStatus
        /// selects entries on that; Retries counts failed report attempts.
        /// </summary>
        private sealed class PendingTaskInstance
        {
            public Task Task;
            public DateTimeOffset StartedTime;
            public PendingTaskExecutionInstance Instance;
            public TaskExecutionInstanceStatus Status;
            public int Retries = 0;
        }
    }
}
