namespace DataExchange.Tasks
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Threading;
    using DataExchange.Interfaces;
    using DataExchange.Types;

    /// <summary>
    /// Supports basic logic to operate with data exchange tasks.
    /// </summary>
    public class TaskManager : DataExchangeServiceProvider, ITaskManager
    {
        #region Task Registration

        /// <summary>
        /// Gets task info by task ID.
        /// </summary>
        /// <param name="taskID">Task id.</param>
        /// <returns>Task implementation.</returns>
        public virtual ITask GetTask(int taskID)
        {
            // Null is returned when there is no service, when the lock is not obtained within the
            // timeout, or when the task cannot be built. Each failure other than a missing service
            // is only logged.
            ITask result = null;
            IDataExchangeService service = this.DataExchangeService;
            // Check external service
            if (service != null)
            {
                // Get synchronization object
                if (Monitor.TryEnter(this.TaskSyncObj, this.m_DETaskSyncObjectTimeout))
                {
                    try
                    {
                        try
                        {
                            if (registeredTasks.ContainsKey(taskID))
                            {
                                result = registeredTasks[taskID].Key;
                                // A known task is refreshed on every lookup, so callers see its
                                // current state.
                                result.RefreshTask();
                            }
                            else
                            {
                                // A task that is created on demand is registered as internal. It
                                // can therefore be dropped by UpdateTaskList once it no longer
                                // appears in the database.
                                result = new Task(this, taskID);
                                this.RegisterTask(result, true);
                            }
                        }
                        catch (Exception e)
                        {
                            string text = string.Format("Task manager cannot find task with ID=[{0}]!", taskID.ToString());
                            service.DataExchangeLogger.LogError(this, text, taskID.ToString());
                            service.DataExchangeLogger.LogException(this, e, taskID.ToString());
                        }
                    }
                    finally { Monitor.Exit(this.TaskSyncObj); }
                }
                else
                {
                    this.DataExchangeService.DataExchangeLogger.LogWarning(
                        this,
                        string.Format(
                                "Could not access the task manager within timeout [{1}] to get the current state of the task [{0}]", 
                                taskID, this.m_DETaskSyncObjectTimeout),
                        taskID.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// Gets copy of the list of registered tasks.
        /// </summary>
        public virtual ITask[] TaskList
        {
            get
            {
                ITask[] result;
                lock (this.TaskSyncObj)
                {
                    // The first read loads the list from the database while the lock is held. If
                    // the load fails, the next read tries again.
                    if (!taskListLoaded)
                        this.UpdateTaskList();

                    // An array is returned so that callers can enumerate it without holding
                    // TaskSyncObj.
                    result = new ITask[registeredTasks.Values.Count];
                    int i = 0;
                    foreach (KeyValuePair<ITask, bool> item in registeredTasks.Values)
                    {
                        result[i] = item.Key;
                        i++;
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Gets count of the list of registered tasks.
        /// </summary>
        public virtual int TaskCount
        {
            get
            {
                int result;
                lock (this.TaskSyncObj)
                {
                    if (!taskListLoaded)
                        this.UpdateTaskList();

                    result = registeredTasks.Count;
                }
                return result;
            }
        }
        /// <summary>
        /// Gets map of the tasks that are being processed currently.
        /// </summary>
        public virtual ITask[] RunningTaskList
        {
            get
            {
                ITask[] result;
                lock (this.TaskSyncObj)
                {
                    // The result is a snapshot of the sessions running at the moment of the call,
                    // with one entry per session.
                    result = new ITask[processedSessions.Values.Count];
                    processedSessions.Values.CopyTo(result, 0);
                }
                return result;
            }
        }

        /// <summary>
        /// Gets count of the list of the tasks that are being processed currently.
        /// </summary>
        public virtual int RunningTaskCount
        {
            get
            {
                int result;
                lock (this.TaskSyncObj)
                    result = processedSessions.Count;
                return result;
            }
        }

        /// <summary>
        /// Gets synchronization object.
        /// </summary>
        public virtual object TaskSyncObj
        {
            get { return m_taskSyncObj; }
        }

        /// <summary>
        /// Registers new task (it is supposed that task is registered by a user, otherwise the task can be shifted internally).
        /// </summary>
        /// <param name="task">Task to register.</param>
        public virtual void RegisterTask(ITask task)
        {
            this.RegisterTask(task, false);
        }

        /// <summary>
        /// Registers new task (internal version).
        /// </summary>
        /// <param name="task">Task to register.</param>
        /// <param name="isInternal">Indicates whether this registration is internal or user's.</param>
        protected internal virtual void RegisterTask(ITask task, bool isInternal)
        {
            // A second registration of the same TaskID is ignored, and the first instance and its
            // internal flag are kept. The event is raised outside the lock so that handlers cannot
            // block other threads.
            bool taskregistered = false;
            lock (this.TaskSyncObj)
            {
                if (!registeredTasks.ContainsKey(task.TaskID))
                {
                    registeredTasks.Add(task.TaskID, new KeyValuePair<ITask, bool>(task, isInternal));
                    taskregistered = true;
                }
            }
            if (taskregistered)
            {
                this.OnTaskRegistered(new TaskInformationEventArgs(task));
            }
        }

        /// <summary>
        /// Unregisters task.
        /// </summary>
        /// <param name="task">Task to unregister.</param>
        public virtual void UnregisterTask(ITask task)
        {
            bool taskunregistered = false;
            lock (this.TaskSyncObj)
            {
                // The entry is removed by id, so any registered instance with the same TaskID is
                // removed, not only this object.
                if (registeredTasks.ContainsKey(task.TaskID))
                {
                    registeredTasks.Remove(task.TaskID);
                    taskunregistered = true;
                }
            }
            if (taskunregistered)
            {
                this.OnTaskUnregistered(new TaskInformationEventArgs(task));
            }
        }

        /// <summary>
        /// Unregisters task using its identifier.
        /// </summary>
        /// <param name="taskID">Task identifier.</param>
        public virtual void UnregisterTask(int taskID)
        {
            bool taskunregistered = false;
            ITask task = null;
            lock (this.TaskSyncObj)
            {
                if (registeredTasks.ContainsKey(taskID))
                {
                    task = registeredTasks[taskID].Key;
                    registeredTasks.Remove(taskID);
                    taskunregistered = true;
                }
            }
            if (taskunregistered)
            {
                // The event carries the instance that was registered, not a new one.
                this.OnTaskUnregistered(new TaskInformationEventArgs(task));
            }
        }

        #endregion

        #region Task processing

        /// <summary>
        /// Raises when any task is registered.
        /// </summary>
        public event TaskInformationEventHandler TaskRegistered;

        /// <summary>
        /// Raises when any task is unregistered.
        /// </summary>
        public event TaskInformationEventHandler TaskUnregistered;

        /// <summary>
        /// Raises when any task is started.
        /// </summary>
        public event TaskInformationEventHandler TaskStarted;

        /// <summary>
        /// Raises when any task is finished.
        /// </summary>
        public event TaskInformationEventHandler TaskFinished;

        /// <summary>
        /// Processes task by its ID.
        /// </summary>
        /// <param name="taskID">Task ID.</param>
        public virtual void DoTask(int taskID)
        {
            // Call the method
            this.DoTask(taskID, false, false);
        }

        /// <summary>
        /// Processes task by its ID.
        /// </summary>
        /// <param name="taskID">Task ID.</param>
        /// <param name="fullSynchronization">Indicates whether it is necessary to synchronize all data or 
        /// only changes since last synchronization.</param>
        /// <param name="abortIfStarted">Indicates whether it is necessary to abort the task processing if it's started.</param>
        public virtual void DoTask(int taskID, bool fullSynchronization, bool abortIfStarted)
        {
            // Get data manager
            ITask task = this.GetTask(taskID);
            if (task != null)
            {
                this.DoTask(task, fullSynchronization, abortIfStarted);
            }
        }

        /// <summary>
        /// Processes task with specified identifier.
        /// </summary>
        /// <param name="task">Task instance to run.</param>
        public virtual void DoTask(ITask task)
        {
            // Call the method
            this.DoTask(task, false, false);
        }

        /// <summary>
        /// Processes task.
        /// </summary>
        /// <param name="task">Task instance to run.</param>
        /// <param name="fullSynchronization">Indicates whether it is necessary to synchronize all data or 
        /// only changes since last synchronization.</param>
        /// <param name="abortIfStarted">Indicates whether it is necessary to abort the task processing if it's started.</param>
        public virtual void DoTask(ITask task, bool fullSynchronization, bool abortIfStarted)
        {
            // Call real method
            this.DoTaskInternal(task, fullSynchronization, abortIfStarted, false, null);
        }

        /// <summary>
        /// Checks whether task with specified identifier is being  processed currently.
        /// </summary>
        /// <param name="taskID">Task ID.</param>
        /// <param name="unknownResult">Value to return if the actual result can not be determined.</param>
        /// <returns>True if task is being processed, otherwise false.</returns>
        public virtual bool IsTaskInProcess(int taskID, bool unknownResult)
        {
            // If the lock cannot be obtained, the caller's fallback value is returned, so the
            // caller decides which way an unknown state falls.
            bool result = unknownResult;

            if (Monitor.TryEnter(this.TaskSyncObj, this.m_DETaskSyncObjectTimeout))
            {
                try
                {
                    result = this.processedTasks.ContainsKey(taskID);
                }
                finally { Monitor.Exit(this.TaskSyncObj); }
            }
            else
            {
                this.DataExchangeService.DataExchangeLogger.LogWarning(
                    this,
                    string.Format(
                            "Could not access the task manager within timeout [{1}] to get the process state of the task [{0}]", 
                            taskID, this.m_DETaskSyncObjectTimeout),
                    taskID.ToString());
            }

            return result;
        }

        /// <summary>
        /// Checks whether task with specified identifier is being  processed currently.
        /// </summary>
        /// <param name="task">Task to check.</param>
        /// <param name="unknownResult">Value to return if the actual result can not be determined.</param>
        /// <returns>True if task is being processed, otherwise false.</returns>
        public virtual bool IsTaskInProcess(ITask task, bool unknownResult)
        {
            return this.IsTaskInProcess(task.TaskID, unknownResult);
        }

        #endregion

        #region Task schedule

        /// <summary>
        /// Starts specified schedule of tasks.
        /// </summary>
        /// <param name="schedule">Schedule of tasks.</param>
        /// <returns>Identifier.</returns>
        /// <remarks>Schedule with some tasks will be started any time, in contrary a schedule 
        /// in exclusive processing mode will be started only when there are no more running tasks.</remarks>
        public Guid RunTaskSchedule(TaskSchedule schedule)
        {
            return this.RunTaskSchedule(schedule, this.m_DERunTaskScheduleTimeout);
        }

        /// <summary>
        /// Starts specified schedule of tasks.
        /// </summary>
        /// <param name="schedule">Schedule of tasks.</param>
        /// <param name="timeout">Timeout to stop task schedule, in seconds.</param>
        /// <returns>Identifier.</returns>
        /// <remarks>Schedule with some tasks will be started any time, in contrary a schedule 
        /// in exclusive processing mode will be started only when there are no more running tasks.</remarks>
        public virtual Guid RunTaskSchedule(TaskSchedule schedule, int timeout)
        {
            // Get new run guid
            Guid newRunGuid = schedule.ScheduleGuid;
            System.Collections.Hashtable statusResult = null;
            lock (this.syncObjTaskScheduleStatus)
            {
                // The status entry is seeded with an empty table before the background run starts.
                // A caller who asks GetTaskScheduleStatus right after this returns gets an empty
                // table rather than null while the schedule is still pending.
                this.taskScheduleStatus[newRunGuid] = new Hashtable();
                this.taskScheduleStatusTime[newRunGuid] = DateTime.UtcNow;
            }

            // Create asynchorious method
            AsyncMethod starter = delegate()
            {
                // Checking external service
                IDataExchangeService service = this.DataExchangeService;

                // Get start time
                DateTime dtStart = DateTime.UtcNow;
                // The value of timeout is counted from dtStart and only limits how long failed
                // starts are retried. It does not limit how long the started tasks may run.
                if (service != null)
                    service.DataExchangeLogger.LogInformation(this, string.Format("Task schedule [{0}] has been started at [{1}] UTC with timeout value [{2}] seconds", newRunGuid, dtStart, timeout));

                bool toRestart = true;
                bool cancelStart = false;
                do
                {
                    // Wait schedule to be started in case of exclusive mode in order to wait for
                    // all running tasks to be finished
                    try
                    {
                        // A schedule with no tasks, or one raised while there is no service or the
                        // service is silent, leaves the loop at once. statusResult stays
                        // null, so nothing is stored for this guid.
                        if (schedule.Tasks == null || schedule.Tasks.Length <= 0 || service == null
                            || service.IsSilentMode)
                        {
                            break;
                        }
                        cancelStart = false;
                        // Import current schedule (using synchronization object, hence it's put in the queue)
                        lock (this.TaskSyncObj)
                        {
                            // Restoring of normal mode after previous schedule if needed
                            if (this.m_currentTaskSchedule != null && m_currentTaskSchedule.NormalModeAfterComplete)
                            {
                                service.ExternalService.SafeMode = false;
                            }

                            // Taking the current slot is what cancels an older schedule. Each wait
                            // loop compares m_currentTaskSchedule with its own schedule and stops
                            // as soon as they differ.
                            this.m_currentTaskSchedule = schedule;

                            // Stop any tasks excluding internal ones in exclusive mode            
                            if (schedule.ExclusiveExecutionMode)
                            {
                                // The session ids are copied first because StopClientDataExchange
                                // may lead to processedSessions being changed while the loop runs.
                                if (this.processedSessions.Count > 0)
                                {
                                    Guid[] stopList = new Guid[this.processedSessions.Count];
                                    this.processedSessions.Keys.CopyTo(stopList, 0);

                                    // ... And stop them
                                    foreach (Guid sessionId in stopList)
                                        service.ExchangeManager.StopClientDataExchange(sessionId);
                                }
                            }
                        }

                        if (schedule.ExclusiveExecutionMode)
                        {
                            // In exclusive mode it's necessary to wait all not internal tasks to be finished
                            // Number of tries
                            int tries = 60;
                            // The lock is released during each one-second sleep so that finishing
                            // sessions can remove themselves. With 60 tries, other tasks get about
                            // 60 seconds to end before the start is cancelled and the slot is
                            // freed.
                            while (true)
                            {
                                // Lock any threading
                                lock (this.TaskSyncObj)
                                {
                                    // A second schedule may have replaced this one while it
                                    // waited. In that case this start gives up instead of running
                                    // over it.
                                    cancelStart = (this.m_currentTaskSchedule != schedule);
                                    if (cancelStart || (this.processedSessions.Count <= 0))
                                        break;

                                    // Wait other tasks to be finished during 60 seconds
                                    tries--;
                                    if (tries < 0)
                                    {
                                        // Nobody waits
                                        this.m_currentTaskSchedule = null;

                                        // Calcel schedule start
                                        cancelStart = true;
                                        break;
                                    }
                                }

                                // End of block
                                Thread.Sleep(1000);
                            }
                        }

                        if (!cancelStart)
                        {
                            // Lock any threading
                            lock (this.TaskSyncObj)
                            {
                                // The check is repeated under the lock because the slot may have
                                // changed between the wait loop and this block.
                                cancelStart = (this.m_currentTaskSchedule != schedule);
                                if (!cancelStart)
                                {
                                    if (schedule.SafeModeBeforeStart)
                                        service.ExternalService.SafeMode = true;

                                    // If it's ok then run schedule of tasks
                                    foreach (int taskID in schedule.Tasks)
                                    {
                                        // Getting the task
                                        ITask task = this.GetTask(taskID);

                                        if (task != null)
                                        {
                                            // Start task processing
                                            DoTaskInternal(
                                                task,
                                                schedule.FullSynchronization,
                                                !schedule.ExclusiveExecutionMode,
                                                true,
                                                schedule.ScheduleParamsObject);

                                            service.DataExchangeLogger.LogInformation(
                                                this,
                                                string.Format(
                                                        "Task [{0}] has been started at [{1}] UTC whithin the schedule [{2}]",
                                                        taskID, DateTime.UtcNow, newRunGuid));
                                        }
                                        else
                                        {
                                            // Write into log
                                            throw new Exception(string.Format("Could not retrieve the task with ID={0} when running task schedule [{1}].", taskID, newRunGuid));
                                        }
                                    }
                                }
                            }

                            // Once tasks have been launched, the schedule is never retried, even
                            // if the completion wait below fails.
                            toRestart = false;

                            // Task schedule started, wait for schedule to be finished
                            while (true)
                            {
                                // Lock any threading
                                lock (this.TaskSyncObj)
                                {
                                    cancelStart = (this.m_currentTaskSchedule != schedule);
                                    if (!cancelStart)
                                    {

                                        // An exclusive schedule counts as done only when no
                                        // session at all is left. A non-exclusive schedule counts
                                        // as done when none of its own task ids is still being
                                        // processed.
                                        if (schedule.ExclusiveExecutionMode && this.processedSessions.Count <= 0
                                            || !schedule.ExclusiveExecutionMode && !Array.Exists<int>(schedule.Tasks, delegate(int elem) { return this.processedTasks.ContainsKey(elem); }))
                                        {
                                            // Get completion time
                                            DateTime dtEnd = DateTime.UtcNow;

                                            if (schedule.NormalModeAfterComplete)
                                            {
                                                // Reset safe mode for whole server
                                                service.ExternalService.SafeMode = false;
                                            }

                                            this.m_currentTaskSchedule = null;
                                            service.DataExchangeLogger.LogInformation(
                                                this,
                                                string.Format(
                                                        "Task schedule [{0}] has been finished at [{1}] UTC",
                                                        newRunGuid, DateTime.UtcNow));

                                            // define schedule result
                                            statusResult = new Hashtable(schedule.Tasks.Length);
                                            foreach (int taskID in schedule.Tasks)
                                            {
                                                // Getting the task
                                                ITask task = this.GetTask(taskID);
                                                if (task != null)
                                                {
                                                    // Update the task schedule result
                                                    statusResult[taskID] = task.StatusID;

                                                }
                                                else
                                                {
                                                    // Write into log
                                                    throw new Exception(string.Format("Could not retrieve the task with ID={0} to check its status.", taskID));
                                                }
                                            }
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        // The schedule was replaced or aborted. The wait ends with
                                        // statusResult still null, so the stored status for this
                                        // guid is removed below.
                                        break;
                                    }
                                }

                                // End of block
                                System.Threading.Thread.Sleep(10 * 1000);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Log error
                        string text = "Cannot run task schedule!";
                        if (service !=null)
                        {
                            service.DataExchangeLogger.LogError(this, text);
                            service.DataExchangeLogger.LogException(this, e);                        
                            // TryEnter is used so that a lock that stays busy cannot block the
                            // error path forever. The finally block frees the slot whatever the
                            // safe-mode reset does.
                            if (Monitor.TryEnter(this.TaskSyncObj, this.m_DETaskSyncObjectTimeout))
                            {
                                try
                                {
                                    // Restoring of normal mode after previous schedule if needed
                                    if (this.m_currentTaskSchedule != null && m_currentTaskSchedule.NormalModeAfterComplete)
                                    {
                                        try { service.ExternalService.SafeMode = false; } catch { }
                                    }
                                }
                                finally
                                { this.m_currentTaskSchedule = null; Monitor.Exit(this.TaskSyncObj); }
                            }
                        }
                        cancelStart = true;
                    }
                    // A retry happens only if no task was launched yet, the start was cancelled or
                    // failed, and the timeout has not passed. For example, with timeout 300 and
                    // dtStart 10:00:00, retries stop after 10:05:00, one second apart.
                    toRestart = toRestart && cancelStart != false && dtStart.AddSeconds(timeout) > DateTime.UtcNow;
                    if (toRestart)
                    {
                        service.DataExchangeLogger.LogInformation(this, string.Format("Task schedule [{0}] has not been successfully started and will be started again", newRunGuid));
                        Thread.Sleep(1000);
                    }
                } while (toRestart);

                // Only a schedule that ran to completion leaves a result. Every other outcome
                // deletes the guid, so GetTaskScheduleStatus returns null for it.
                if (statusResult != null)
                {
                    lock (this.syncObjTaskScheduleStatus)
                    {
                        // Saving the recent schedule status
                        this.taskScheduleStatus[newRunGuid] = statusResult;

                        // Updating the time of changing the last schedule status
                        this.taskScheduleStatusTime[newRunGuid] = DateTime.UtcNow;
                    }
                }
                else
                {
                    if (service != null)
                        service.DataExchangeLogger.LogInformation(this, string.Format("Task schedule [{0}] finished with no result", newRunGuid));
                    lock (this.syncObjTaskScheduleStatus)
                    {
                        // Saving the recent schedule status
                        this.taskScheduleStatus.Remove(newRunGuid);

                        // Updating the time of changing the last schedule status
                        this.taskScheduleStatusTime.Remove(newRunGuid);
                    }
                }
            };

            // The schedule runs on a thread-pool delegate, so the guid is returned before any task
            // starts. The caller polls GetTaskScheduleStatus with it.
            starter.BeginInvoke(null, null);

            return newRunGuid;
        }

        /// <summary>
        /// Gets status of tasks ran previously by schedule with specified guid.
        /// </summary>
        /// <param name="scheduleGuid">Guid of task schedule.</param>
        /// <returns>Task schedule status, null if the guid specified is not found.</returns>
        public virtual Hashtable GetTaskScheduleStatus(Guid scheduleGuid)
        {
            Hashtable result = null;
            lock (this.syncObjTaskScheduleStatus)
            {
                // Get task schedule result
                if (this.taskScheduleStatus.ContainsKey(scheduleGuid))
                {
                    // A clone is returned so that callers cannot change the stored result. Reading
                    // a result also resets its age, which keeps it alive as long as it is polled.
                    result = (Hashtable)this.taskScheduleStatus[scheduleGuid].Clone();
                    // Extend schedule lifetime
                    this.taskScheduleStatusTime[scheduleGuid] = DateTime.UtcNow;
                }

                // cleanup old task schedule results
                List<Guid> removeKeyList = new List<Guid>();
                // Keys are gathered first because a Dictionary cannot have entries removed while
                // it is being enumerated.
                foreach (KeyValuePair<Guid, DateTime> item in this.taskScheduleStatusTime)
                {
                    // Entries whose last change or read is older than the lifetime are dropped.
                    // With the default of 10800 seconds, that is three hours.
                    if (item.Value.AddSeconds(this.m_DETaskScheduleResultLifetime) < DateTime.UtcNow)
                    {
                        removeKeyList.Add(item.Key);
                    }
                }
                foreach (Guid removeKey in removeKeyList)
                {
                    this.taskScheduleStatus.Remove(removeKey);
                    this.taskScheduleStatusTime.Remove(removeKey);
                }
            }
            return result;
        }

        /// <summary>
        /// Aborts current task schedule if it's running.
        /// </summary>
        public virtual void AbortCurrentTaskSchedule()
        {
            // The abort runs in the background, so the method returns before any session has
            // stopped. If the lock cannot be taken within the timeout, nothing is aborted.
            AsyncMethod scheduleAborter = delegate()
            {
                Guid scheduleGuid = Guid.Empty;
                // Get synchronization object
                if (Monitor.TryEnter(this.TaskSyncObj, this.m_DETaskSyncObjectTimeout))
                {
                    try
                    {
                        // Aborting current task schedule
                        try
                        {
                            if (this.m_currentTaskSchedule != null)
                            {
                                IDataExchangeService service = this.DataExchangeService;
                                
                                if (service != null)
                                    service.DataExchangeLogger.LogInformation(
                                                    this,
                                                    string.Format(
                                                            "Current task schedule [{0}] is being aborted",
                                                            this.m_currentTaskSchedule.ScheduleGuid));

                                // Remember schedule GUID
                                scheduleGuid = this.m_currentTaskSchedule.ScheduleGuid;

                                // Restoring of normal mode after schedule if needed
                                if (service != null && this.m_currentTaskSchedule.NormalModeAfterComplete)
                                {
                                    service.ExternalService.SafeMode = false;
                                }

                                // Find tasks to  stop
                                Guid[] stopList = null;
                                // An exclusive schedule owns every running session. A
                                // non-exclusive one only stops the sessions of its own task ids.
                                if (this.m_currentTaskSchedule.ExclusiveExecutionMode)
                                {
                                    stopList = new Guid[this.processedSessions.Count];
                                    this.processedSessions.Keys.CopyTo(stopList, 0);
                                }
                                else
                                {
                                    // In non-exclusive mode it's necessary to find sessionIds of the tasks from schedule
                                    List<Guid> sessionIds = new List<Guid>();
                                    foreach (int taskId in this.m_currentTaskSchedule.Tasks)
                                        if (this.processedTasks.ContainsKey(taskId))
                                            sessionIds.Add(this.processedTasks[taskId]);
                                    stopList = sessionIds.ToArray();
                                }

                                // Reset current schedule
                                this.m_currentTaskSchedule = null;

                                // Stop tasks
                                if (this.processedSessions.Count > 0 && stopList != null)
                                {
                                    // ... And stop them
                                    foreach (Guid sessionId in stopList)
                                        try { service.ExchangeManager.StopClientDataExchange(sessionId); }
                                        catch (Exception e) { service.DataExchangeLogger.LogException(this, e); }
                                }
                            }
                        }
                        catch { }
                    }
                    finally
                    {
                        Monitor.Exit(this.TaskSyncObj);
                        // The stored status is removed after the task lock has been released, so
                        // the two locks are never held together on this path.
                        if (!scheduleGuid.Equals(Guid.Empty))
                        {
                            // Cleaning task results
                            lock (this.syncObjTaskScheduleStatus)
                            {
                                if (this.taskScheduleStatus.ContainsKey(scheduleGuid))
                                {
                                    this.taskScheduleStatus.Remove(scheduleGuid);
                                }
                                if (this.taskScheduleStatusTime.ContainsKey(scheduleGuid))
                                {
                                    this.taskScheduleStatusTime.Remove(scheduleGuid);
                                }
                            }
                        }
                    }
                }
            };       
            // Start new thread
            scheduleAborter.BeginInvoke(null, null);
        }

        /// <summary>
        /// Gets current task schedule.
        /// </summary>
        public virtual TaskSchedule CurrentTaskSchedule
        {
            get
            {
                TaskSchedule result = null;
                // Try get sync object
                if (Monitor.TryEnter(this.TaskSyncObj, this.m_DETaskSyncObjectTimeout))
                {
                    // Get current task schedule
                    try
                    {
                        if (this.m_currentTaskSchedule != null)
                        {
                            // A copy is handed out so that callers cannot change the schedule that
                            // the wait loops compare by reference.
                            result = m_currentTaskSchedule.Copy();
                        }
                    }
                    finally { Monitor.Exit(this.TaskSyncObj); }
                }
                return result;
            }
        }

        #endregion

        #region Data description generation

        /// <summary>
        /// Generates data full data description (based on whole task).
        /// </summary>
        /// <param name="task">Task to process.</param>
        /// <returns>Data description, or null if it is not possible to generate it.</returns>
        /// <remarks>Fills the task info automatically based on the task information.</remarks>
        public virtual IDataDescription GenerateDataDescription(ITask task)
        {
            // Call the method that includes fullSynchroFirstTime actually
            return this.GenerateDataDescription(task, false, null);
        }

        /// <summary>
        /// Generates data full data description (based on whole task).
        /// </summary>
        /// <param name="task">Task to process.</param>
        /// <param name="fullSynchronization">Indicates whether it is necessary to synchronize all data.</param>
        /// <param name="paramsObj">Additional data to be transseered in DataDescription's AdditionalInfo property.</param>
        /// <returns>Data description, or null if it is not possible to generate it.</returns>
        /// <remarks>Fills the task info automatically based on the task information, 
        /// if FullSynchroFirstTime is null.</remarks>
        public virtual IDataDescription GenerateDataDescription(ITask task, bool fullSynchronization, object paramsObj)
        {
            IDataDescription result = null;

            // Checking external service
            IDataExchangeService service = this.DataExchangeService;
            if (service != null)
            {
                try
                {
                    // Get unique identifier for current site
                    Guid sourceSiteId = service.GetSiteIdentifierByCode(task.SiteCode);

                    // A site code that does not resolve to a site gives a null result without any
                    // log entry, the same outcome as when the service is missing.
                    if (sourceSiteId != Guid.Empty)
                    {
                        // Prepare data description
                        result = new DataExchange.Types.DataDescription();

                        // Merge task additional info
                        if (task.AdditionalInfo != null)
                            result.AdditionalInfo.Merge(task.AdditionalInfo, true, MissingSchemaAction.Add);

                        // Merge supplied external data
                        if (paramsObj != null)
                        {
                            if (paramsObj is DataSet)
                            {
                                result.AdditionalInfo.Merge((DataSet)paramsObj, true, MissingSchemaAction.Add);
                            }
                            else if (paramsObj is DataTable)
                            {
                                result.AdditionalInfo.Merge((DataTable)paramsObj, true, MissingSchemaAction.Add);
                            }
                            // if there is simple dictionary - merge it
                            else if (paramsObj is IDictionary)
                            {
                                // foreach pair of the key and value merge them with json special symbols
                                // this operation handles this "name"=>"value"
                                foreach (DictionaryEntry value in ((IDictionary)paramsObj))
                                {
                                    // Only entries with a non-empty key and a non-null value are
                                    // copied, and both are stored as strings.
                                    if (value.Key != null && !string.IsNullOrEmpty(value.Key.ToString()) && value.Value != null)
                                    {
                                        // insert this pair in the setting list of data description
                                        SettingsParser.SetSetting(result.AdditionalInfo, value.Key.ToString(), value.Value.ToString());
                                    }
                                }
                            }
                        }

                        // Indicate that additional data is available
                        SettingsParser.SetSetting(result.AdditionalInfo, "AdditionalTaskParametersTable", "DataAvailable", "1");

                        // Merge provider info
                        SettingsParser.SetSetting(result.ProviderInfo, "ConnectionNameSource", task.SrcConnectionName);

                        // Checking away client for SQL connection existance
                        string connectionNameTarget = task.DestConnectionName;
                        SettingsParser.SetSetting(result.ProviderInfo, "ConnectionNameTarget", connectionNameTarget);
                        // For a database target, a site that is not yet mapped to the connection
                        // is registered here. If the mapping still cannot be found afterwards, the
                        // run is refused with an exception, which the catch below turns into a
                        // null result.
                        if (task.DestProvider == DataProviderType.DataBase && connectionNameTarget.Trim() != string.Empty && DataExchangeService.GetSiteID(sourceSiteId, connectionNameTarget) < 0)
                        {
                            DataExchangeService.RegisterSiteForConnection(sourceSiteId, connectionNameTarget);
                            if (DataExchangeService.GetSiteID(sourceSiteId, connectionNameTarget) < 0)
                            {
                                throw new Exception(string.Format("Site [{0}] is not registed for connection [{1}] to start the task [{2}].",
                                    sourceSiteId.ToString(), connectionNameTarget, task.TaskID.ToString()));
                            }
                        }

                        SettingsParser.SetSetting(result.ProviderInfo, "DestinationProviderType", task.DestProvider.ToString());
                        SettingsParser.SetSetting(result.ProviderInfo, "SourceProviderType", task.SrcProvider.ToString());

                        // Merge data info
                        SettingsParser.SetSetting(result.DataInfo, 
                                                            "FullSynchroFirstTime", 
                                                            (fullSynchronization 
                                                                    ? "1"
                                                                    : task.IsFullSynchroFirstTime.ToString()));
                        SettingsParser.SetSetting(result.DataInfo, "EventTable", task.EventTable);
                        SettingsParser.SetSetting(result.DataInfo, "EventKeys", task.EventKeys);
                        SettingsParser.SetSetting(result.DataInfo, "CleanBeforeFill", task.IsEmptyTblBeforeSaveData.ToString());
                        SettingsParser.SetSetting(result.DataInfo, "StoredProc", task.StoredProc);

                        // Merge transformation info
                        SettingsParser.SetSetting(result.TransformationInfo, "TargetRootVersion", this.DataExchangeService.RootVersion);

                        // Merge tast info
                        SettingsParser.SetSetting(result.TaskInfo, "TargetSiteId", service.SiteID.ToString());
                        SettingsParser.SetSetting(result.TaskInfo, "TaskName", task.TaskName);
                        SettingsParser.SetSetting(result.TaskInfo, "TaskID", task.TaskID.ToString());
                        SettingsParser.SetSetting(result.TaskInfo, "TaskSessionID", Guid.NewGuid().ToString());
                        SettingsParser.SetSetting(result.TaskInfo, "SourceSiteId", sourceSiteId.ToString());
                        SettingsParser.SetSetting(result.TaskInfo, "TaskCode", task.TaskCode);

                        // monitoring information
                        SettingsParser.SetSetting(result.TaskInfo, "MonitoringEnabled", task.MonitoringEnabled.ToString());
                        SettingsParser.SetSetting(result.TaskInfo, "EmailNotificationsEnabled", task.EmailNotificationEnabled.ToString());

                        // preapare list of e-mails only if it is enabled
                        int emailsErrorCount = SettingsParser.GetAppSetting<int>("DEEmailErrorCount", 0);
                        if (emailsErrorCount > 0)
                        {
                            SettingsParser.SetSetting(result.TaskInfo, "EmailList", task.Emails);
                        }

                        // synchronization type
                        SettingsParser.SetSetting(result.TaskInfo, "SynchroType", task.TaskCode == null || string.IsNullOrEmpty(task.TaskCode.Trim()) ? 0.ToString() : 1.ToString());

                        if (task.TaskCode != null && !string.IsNullOrEmpty(task.TaskCode.Trim())
                                    && task.SrcProvider != DataProviderType.BizTalk)
                        {
                            SettingsParser.SetSetting(result.DataInfo, "SourceDataProviderID", "CustomChangesDataProvider");
                        }
                        else
                        {
                            SettingsParser.SetSetting(result.DataInfo, "SourceDataProviderID", task.SrcDataProviderCode);
                        }
                        // Destination 
                        if (task.TaskCode != null && !string.IsNullOrEmpty(task.TaskCode.Trim())
                            && task.DestProvider != DataProviderType.BizTalk)
                        {
                            SettingsParser.SetSetting(result.DataInfo, "TargetDataProviderID", "CustomChangesDataProvider");
                        }
                        else
                        {
                            SettingsParser.SetSetting(result.DataInfo, "TargetDataProviderID", task.DstDataProviderCode);
                        }

                        // A TransformSchema given in the additional data overrides the task's
                        // schema file. A blank value counts as absent.
                        string transformSchema = SettingsParser.GetSetting(result.AdditionalInfo, "TransformSchema");
                        if (transformSchema == null || transformSchema.Trim() == string.Empty)
                        {
                            SettingsParser.SetSetting(result.TransformationInfo, "TransformSchema", task.SchemaFile);
                        }
                        else
                        {
                            SettingsParser.SetSetting(result.TransformationInfo, "TransformSchema", transformSchema);
                        }

                        // RestoreFullSynchro param is used for backup synchronization modes
                        if (DataExchange.Types.DataDescription.IsFullSynchroPackage(result))
                        {
                            string restoreSynchro = SettingsParser.GetSetting(result.AdditionalInfo, "TaskManager:RestoreFullSynchro");
                            Dictionary<string, string> taskParams = SettingsParser.GetParametersFromString(task.TaskSpecificData);
                            // The resume point is used when any one of these holds: the task is
                            // running for the first time under mode 1, the caller asks for a
                            // restore, or the task data asks for one. The point is copied only
                            // when both the last table and a numeric last id are present.
                            if ((m_FirstUseTasksProcessingMode == 1 && task.StatusID == TaskStatus.NotStarted)
                                || 
                                !string.IsNullOrEmpty(restoreSynchro) && restoreSynchro.Trim() == "1"
                                || taskParams.ContainsKey("TaskManager:RestoreFullSynchro") 
                                    && taskParams["TaskManager:RestoreFullSynchro"] == "1")
                            {
                                // Full synchrobackup restoration
                                int fullSynchroLastId;
                                if (taskParams.ContainsKey("DataProvider:FullSynchroLastId") && !string.IsNullOrEmpty(taskParams["DataProvider:FullSynchroLastId"]) && Int32.TryParse(taskParams["DataProvider:FullSynchroLastId"], out fullSynchroLastId)
                                    && taskParams.ContainsKey("DataProvider:FullSynchroLastTable") && !string.IsNullOrEmpty(taskParams["DataProvider:FullSynchroLastTable"]))
                                {
                                    // passing that param to full data descrition properties
                                    result.Properties["DataProvider:FullSynchroLastId"] = fullSynchroLastId;
                                    result.Properties["DataProvider:FullSynchroLastTable"] = taskParams["DataProvider:FullSynchroLastTable"];
                                }
                            }
                        }
                        // Fill up task info with other stuff if required
                        result = ((ITaskAnalizer)service.ExchangeManager).FillDataDescriptionForTask(task, result);

                        // Check destination provider as well -- it might fill up the task (GetSetting / AddSetting)
                        IDataProvider dpDestination = service.DataManager.GetTargetDataProvider(result);

                        // Having taret data provider
                        if (dpDestination != null)
                        {
                            // check if need to transform data before task analyzing
                            if (((ITransformationProvider)service.TransformationManager).CanTransformData(dpDestination, result))
                            {
                                // The description is converted into the destination provider's
                                // format before that provider fills it in, and converted back
                                // afterwards. Both steps depend on the same CanTransformData
                                // check.
                                result = ((ITransformationProvider)service.TransformationManager).TransformDataIntoDataProviderFormat(dpDestination, result);
                            }
                            // Process destination provider and then transform them if necessary
                            result = ((ITaskAnalizer)dpDestination).FillDataDescriptionForTask(task, result);
                            if (((ITransformationProvider)service.TransformationManager).CanTransformData(dpDestination, result))
                            {
                                result = ((ITransformationProvider)service.TransformationManager).TransformDataFromDataProviderFormat(dpDestination, result);
                            }
                        }

                        // Raise event for data description generated
                        this.OnDataDescriptionGenerated(new DataDescriptionGeneratedEventArgs(result, task, fullSynchronization));
                    }
                }
                catch (Exception e)
                {
                    // Write event to log
                    string text = "Cannot generate data description for task!";
                    // Any failure while building the description is logged against the task and
                    // reported as a null result, which makes DoTaskInternal skip the run.
                    service.DataExchangeLogger.LogError(this, text, task.TaskID.ToString());
                    service.DataExchangeLogger.LogException(this, e, task.TaskID.ToString());

                    result = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Raises if data description is generated.
        /// </summary>
        public event DataDescriptionGeneratedEventHandler DataDescriptionGenerated;

        #endregion

        #region Internal state

        /// <summary>
        /// Updates task list from database.
        /// </summary>
        /// <returns>True in case of success, otherwise false.</returns>
        public virtual bool UpdateTaskList()
        {
            bool result = false;
            IDataExchangeService service = this.DataExchangeService;
            if (service != null)
            {
                try
                {
                    // Reading tasks from database
                    using (SqlConnection connection = service.ExternalService.GetSqlConnectionByName(null))
                    {
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            // Setup command
                            cmd.Connection = connection;
                            // Only tasks that are not blocked are loaded. A task that becomes
                            // blocked counts as missing in the reconciliation below.
                            string updateScript = @" select dt.* from DETask dt where dt.Blocked = 0 ";
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = service.PrepareSqlScript(updateScript);

                            DataSet tasks = new DataSet();
                            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                            adapter.Fill(tasks);
                            if (tasks.Tables.Count > 0)
                            {
                                lock (TaskSyncObj)
                                {
                                    // The ids are copied because UnregisterTask changes
                                    // registeredTasks inside the loop. The calls succeed because
                                    // Monitor lets this thread enter the lock again.
                                    int[] list = new int[registeredTasks.Keys.Count];
                                    registeredTasks.Keys.CopyTo(list, 0);
                                    foreach (int taskId in list)
                                    {
                                        if (tasks.Tables[0].Select(string.Format("ID={0}", taskId)).Length <= 0)
                                        {
                                            // Only internal registrations are dropped when they
                                            // vanish from the database, and a running session is
                                            // stopped first. Tasks registered by a user stay even
                                            // if they are no longer in the table.
                                            if (registeredTasks[taskId].Value)
                                            {
                                                if (this.processedTasks.ContainsKey(taskId))
                                                {
                                                    service.ExchangeManager.StopClientDataExchange(this.processedTasks[taskId]);
                                                }
                                                this.UnregisterTask(taskId);
                                            }
                                        }
                                    }
                                    Task newTask;
                                    foreach (DataRow row in tasks.Tables[0].Rows)
                                    {
                                        // A Task object is built for every row, but for ids
                                        // already registered it is only used for its TaskID, and
                                        // the existing instance is refreshed instead.
                                        newTask = new Task(this, row);
                                        if (!registeredTasks.ContainsKey(newTask.TaskID))
                                        {
                                            this.RegisterTask(newTask, true);
                                        }
                                        else
                                        {
                                            registeredTasks[newTask.TaskID].Key.RefreshTask();
                                        }
                                    }
                                    result = true;
                                    // The flag is set only after a full successful pass, so a
                                    // failed load is repeated on the next read of TaskList or
                                    // TaskCount.
                                    taskListLoaded = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Log any error
                    string text = "Cannot refresh tasks list!";
                    service.DataExchangeLogger.LogError(this, text);
                    service.DataExchangeLogger.LogException(this, e);
                }
            }
            return result;
        }

        #endregion

        #region Task manager object

        /// <summary>
        /// Holds current instance.
        /// </summary>
        private static TaskManager current = null;

        /// <summary>
        /// Synchronization object to prevent dual access to the instance.
        /// </summary>
        protected static readonly object m_taskSyncObj = new object();

        /// <summary>
        /// Gets unique task manager instance (singleton).
        /// </summary>
        public static TaskManager Current
        {
            // The instance is created under the same static object that TaskSyncObj returns.
            // Construction and all task bookkeeping therefore share one lock, and there is only
            // one manager per process.
            get
            {
                // Synchronizing all threads
                lock (m_taskSyncObj)
                {
                    // Checking whether there is an instance yet.
                    if (current == null)
                        current = new TaskManager();
                    // Return existing
                    return current;
                }
            }
        }
        #endregion

        #region Protected members

        /// <summary>
        /// Method to be run asynchronously.
        /// </summary>
        private delegate void AsyncMethod();

        /// <summary>
        /// Holds the task schedule that is being processed currently.
        /// </summary>
        protected TaskSchedule m_currentTaskSchedule;

        /// <summary>
        /// Indicates whether task list has been loaded from database.
        /// </summary>
        protected bool taskListLoaded;

        /// <summary>
        /// Holds maximal count of running tasks (0 - unlimited).
        /// </summary>
        private readonly int m_maxRunningTasksCount;

        /// <summary>
        /// Holds tasks that can be run.
        /// </summary>
        protected Dictionary<int, KeyValuePair<ITask, bool>> registeredTasks = new Dictionary<int, KeyValuePair<ITask, bool>>();

        /// <summary>
        /// Holds active sessions.
        /// </summary>
        protected Dictionary<Guid, ITask> processedSessions = new Dictionary<Guid, ITask>();

        /// <summary>
        /// Holds mapping from task ID to its session ID.
        /// </summary>
        protected Dictionary<int, Guid> processedTasks = new Dictionary<int, Guid>();

        /// <summary>
        /// Task schedule access to results synchronization object.
        /// </summary>
        protected object syncObjTaskScheduleStatus = new object();

        /// <summary>
        /// Contains results of previous task schedule starts.
        /// Key is schedule guid.
        /// </summary>
        protected Dictionary<Guid, Hashtable> taskScheduleStatus = new Dictionary<Guid, Hashtable>();

        /// <summary>
        /// Contains time of changing of task tracking elements for previous task schedule starts.
        /// Key is schedule guid.
        /// </summary>
        protected Dictionary<Guid, DateTime> taskScheduleStatusTime = new Dictionary<Guid, DateTime>();

        #region External timeouts configuration

        /// <summary>
        /// Holds possible value of time of saving status information of the recently started 
        /// task schedule.
        /// </summary>
        private readonly int m_DETaskScheduleResultLifetime = 10800; // seconds

        /// <summary>
        /// Holds possible value of timeout to start new task schedule.
        /// </summary>
        private readonly int m_DERunTaskScheduleTimeout = 300; // seconds

        /// <summary>
        /// Holds possible value of timeout to access synchronization object that uses to get access to 
        /// the task manager.
        /// </summary>
        private readonly int m_DETaskSyncObjectTimeout = 10000; // milliseconds

        /// <summary>
        /// Task processing mode for task processed the first time.
        /// True - continuous data synchronization from the task start,
        /// False - data synchronization of all existing data
        /// </summary>
        private readonly short m_FirstUseTasksProcessingMode = 1;
        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Defines a new default instance of task manager or retrieves the existing one.
        /// </summary>
        protected TaskManager()
        {
            // Retrieve constants from the configuration
            this.m_DETaskScheduleResultLifetime = SettingsParser.GetAppSetting<int>("DETaskScheduleResultLifetime", this.m_DETaskScheduleResultLifetime);
            // Each setting falls back to the field initialiser when it is absent. The run timeout
            // is in seconds and the lock timeout in milliseconds, so 300 means five minutes and
            // 10000 means ten seconds.
            this.m_DERunTaskScheduleTimeout = SettingsParser.GetAppSetting<int>("DERunTaskScheduleTimeout", this.m_DERunTaskScheduleTimeout);
            this.m_DETaskSyncObjectTimeout = SettingsParser.GetAppSetting<int>("DETaskSyncObjectTimeout", this.m_DETaskSyncObjectTimeout);
            this.m_maxRunningTasksCount = SettingsParser.GetAppSetting<int>("DEMaxRunningTasksCount", this.m_maxRunningTasksCount);
            // When this is 1, a task whose status is still NotStarted gets a resumable full copy
            // in GenerateDataDescription, provided the run is a full-synchro package and the
            // resume point is stored in the task data.
            this.m_FirstUseTasksProcessingMode = SettingsParser.GetAppSetting<short>("DEFirstUseTasksProcessingMode", this.m_FirstUseTasksProcessingMode);
        }

        #endregion

        /// <summary>
        /// Handles task results.
        /// </summary>
        /// <param name="id">Session ID.</param>
        /// <param name="state">State of the process, often <see cref="DataExchange.Interfaces.IDataDescription"/>,
        /// but it should be checked the <see cref="System.IAsyncResult.IsCompleted"/> value.</param>
        protected virtual void TaskProgressHandler(Guid id, object state)
        {
            // Only a completed IAsyncResult ends a session. Other calls are treated as progress
            // reports below.
            if (state is System.IAsyncResult && ((System.IAsyncResult)state).IsCompleted)
            {
                // Session is finished
                ITask task = null;
                IDataDescription dataDescription = ((System.IAsyncResult)state).AsyncState is IDataDescription
                                                        ? (IDataDescription)((System.IAsyncResult)state).AsyncState
                                                        : null;

                Exception ex =
                    state is Exception ? (Exception)state :
                    (dataDescription == null
                        || (dataDescription.Properties == null
                            || !dataDescription.Properties.Contains("TransportingJobExceptionParam")
                            || dataDescription.Properties["TransportingJobExceptionParam"] == null)
                    ? null : (Exception)dataDescription.Properties["TransportingJobExceptionParam"]);

                // Variable to set in task
                object stateToSet = ex == null;
                if (dataDescription != null)
                {
                    stateToSet = dataDescription;
                }
                // Sync with the process
                lock (this.TaskSyncObj)
                {
                    // Get task and mark it as completed
                    task = this.processedSessions[id];
                    task.MarkTaskAsCompleted(stateToSet);
                }
                // After a successful full copy, the stored resume point and package time are
                // cleared so that the next run does not resume from them.
                if (ex == null && DataExchange.Types.DataDescription.IsFullSynchroPackage(dataDescription) && task != null)
                {
                    // Marking the last backup information and the timestamp of the last backup package

                    Hashtable taskSpecificData = new Hashtable(3, 1.0f);
                    taskSpecificData.Add("DataProvider:FullSynchroLastTable", null);
                    taskSpecificData.Add("DataProvider:FullSynchroLastId", null);
                    taskSpecificData.Add("TaskManager:LastFullSynchroPackageTime", null);

                    task.SetSpecificData(taskSpecificData);
                }

                if (ex != null)
                {
                    // Handle exception
                    IDataExchangeService service = this.DataExchangeService;
                    if (service != null)
                    {
                        // Write event
                        string eventText = "Task manager cannot complete task!";
                        service.DataExchangeLogger.LogError(this, eventText, task != null ? task.TaskID.ToString() : null);
                        service.DataExchangeLogger.LogException(this, ex, task != null ? task.TaskID.ToString() : null);
                    }
                }

                // Unregister task as finished
                this.UnregisterTaskAfterProcessing(id);
            }
            // In case of full synchro we save the last backup id and the timestamp of the last package

            else if (((System.IAsyncResult)state).AsyncState is IDataDescription)
            {
                // Retrieving last full backup info from data description
                // start assync to make data transporting faster
                System.Threading.WaitCallback waitCallBack = null;
                {
                    DataExchange.Interfaces.IDataDescription atsDataDescription = (DataExchange.Interfaces.IDataDescription)((System.IAsyncResult)state).AsyncState;
                    if (DataExchange.Types.DataDescription.IsFullSynchroPackage(atsDataDescription) 
                        && atsDataDescription.Properties.Contains("DataProvider:FullSynchroLastTable")
                        && atsDataDescription.Properties.Contains("DataProvider:FullSynchroLastId"))
                    {
                        if (waitCallBack == null)
                        {
                            // The resume point is saved on the thread pool, so the transport
                            // thread does not wait for the task data to be written.
                            waitCallBack = delegate(object st)
                            {
                                string taskId = SettingsParser.GetSetting(atsDataDescription.TaskInfo, "TaskID");
                                int intTaskId;
                                if (Int32.TryParse(taskId, out intTaskId))
                                {
                                    ITask task = null;
                                    // Sync with the process
                                    lock (this.TaskSyncObj)
                                    {
                                        // The session may already have finished by the time the
                                        // work item runs. In that case nothing is saved, so a late
                                        // save does not bring back a resume point that completion
                                        // has cleared.
                                        if (this.processedSessions.ContainsKey(id))
                                        {
                                            // Get task and mark it as completed
                                            task = this.processedSessions[id];
                                        }
                                    }

                                    if (task != null)
                                    {
                                        // Marking the last backup information and the timestamp of the last backup package
                                        Hashtable taskSpecificData = new Hashtable(3, 1.0f);
                                        taskSpecificData.Add("DataProvider:FullSynchroLastTable", atsDataDescription.Properties["DataProvider:FullSynchroLastTable"]);
                                        taskSpecificData.Add("DataProvider:FullSynchroLastId", atsDataDescription.Properties["DataProvider:FullSynchroLastId"]);
                                        // The package time is recorded in UTC.
                                        taskSpecificData.Add("TaskManager:LastFullSynchroPackageTime", DateTime.UtcNow);
                                        task.SetSpecificData(taskSpecificData);
                                    }
                                }
                                return;
                            };
                        }
                        System.Threading.ThreadPool.QueueUserWorkItem(waitCallBack);
                    }
                }
            }
        }

        #region Task processing helper methods

        /// <summary>
        /// Aborts task (if running).
        /// </summary>
        /// <param name="task">Task to abort.</param>
        protected virtual void AbortTask(ITask task)
        {
            // Try to retrieve the task and its session and abort client's data exchange
            Guid sessionID = Guid.Empty;
            IDataExchangeService service = this.DataExchangeService;
            if (service != null && task != null)
            {
                lock (this.TaskSyncObj)
                {
                    // A task that belongs to the current schedule, or any task while an exclusive
                    // schedule is running, is never stopped here. The schedule controls those
                    // tasks.
                    if (this.processedTasks.ContainsKey(task.TaskID) 
                            && !((this.m_currentTaskSchedule != null 
                                    && (this.m_currentTaskSchedule.ExclusiveExecutionMode
                                        || !this.m_currentTaskSchedule.ExclusiveExecutionMode && Array.Exists<int>(this.m_currentTaskSchedule.Tasks, delegate(int elem) { return elem == task.TaskID; })
                                        ))))
                    {
                        sessionID = this.processedTasks[task.TaskID];
                        service.ExchangeManager.StopClientDataExchange(sessionID);
                    }
                }
                if (sessionID != Guid.Empty)
                {
                    // Wait the task termination
                    // Number of tries
                    int tries = 60;
                    // The loop waits up to about 60 seconds, one try per second, for the stopped
                    // session to disappear. It gives up early if a schedule takes over the task.
                    while (true)
                    {
                        lock (this.TaskSyncObj)
                        {
                            if (this.m_currentTaskSchedule != null
                                && (this.m_currentTaskSchedule.ExclusiveExecutionMode
                                    || Array.Exists<int>(this.m_currentTaskSchedule.Tasks, delegate(int elem) { return elem == task.TaskID; })))
                                break;

                            if (!this.processedSessions.ContainsKey(sessionID))
                                break;
                        }
                        // Wait other tasks to be finished during 60 seconds
                        tries--;
                        if (tries < 0)
                        {
                            break;
                        }
                        Thread.Sleep(1000);
                    }
                }
            }
        }

        /// <summary>
        /// Checks whether task can be processed or not.
        /// </summary>
        /// <param name="task">Task to check.</param>
        /// <param name="abortIfStarted">Indicates whether it is necessary to abort the task if it's already run.</param>
        /// <param name="schedule">Indicates whether method is called on task schedule running or not.</param>
        /// <returns>True if task can be processed.</returns>
        protected virtual bool CanProcessTask(ITask task, bool abortIfStarted, bool schedule)
        {
            bool result = false;

            // Get synchronization object
            if (Monitor.TryEnter(this.TaskSyncObj, this.m_DETaskSyncObjectTimeout))
            {
                try
                {
                    // Every condition must hold: there is room under the running limit (0 means
                    // unlimited), its source site is connected, no
                    // schedule owns it (unless the call comes from that schedule), and its
                    // configuration list is enabled.
                    if ((this.m_maxRunningTasksCount == 0 || this.m_maxRunningTasksCount > this.RunningTaskCount)
                        && this.DataExchangeService.GetSiteIdentifierByCode(task.SiteCode) != Guid.Empty // we should be connected to the source site
                        && (schedule || this.m_currentTaskSchedule == null
                        || !this.m_currentTaskSchedule.ExclusiveExecutionMode && !Array.Exists<int>(this.m_currentTaskSchedule.Tasks, delegate(int elem) { return elem == task.TaskID; }))
                        && this.DataExchangeService.ExternalService.IsConfigurationListEnabled(task.ConfigurationList))
                    {
                        // Check if we're in processing state (if not abort option provided)
                        result = abortIfStarted || !this.processedTasks.ContainsKey(task.TaskID);
                    }
                }
                finally { Monitor.Exit(this.TaskSyncObj); }
            }
            else
            {
                // If the lock cannot be obtained in time, the answer is false, so the task is not
                // started.
                this.DataExchangeService.DataExchangeLogger.LogWarning(
                    this,
                    string.Format(
                            "Could not access the task manager within timeout [{1}] to get the can-process indicator of the task [{0}]",
                            task.TaskID, this.m_DETaskSyncObjectTimeout),
                    task.TaskID.ToString());
            }

            return result;
        }

        /// <summary>
        /// Registers task as in processing state and raises event if needed.
        /// </summary>
        /// <param name="id">Session ID.</param>
        /// <param name="task">Task to which the session belongs.</param>
        protected virtual void RegisterTaskBeforeProcessing(Guid id, ITask task)
        {
            // Register task for processing
            bool registered = false;
            lock (this.TaskSyncObj)
            {
                // A session id and a task id are each recorded at most once. A duplicate start is
                // ignored, and no TaskStarted event is raised for it.
                if (!this.processedSessions.ContainsKey(id) && !this.processedTasks.ContainsKey(task.TaskID))
                {
                    this.processedTasks.Add(task.TaskID, id);
                    this.processedSessions.Add(id, task);
                    registered = true;
                }
            }
            // Raise event each in time
            if (registered && task != null)
            {
                // Raise event
                this.OnTaskStarted(new TaskInformationEventArgs(task));
            }
        }

        /// <summary>
        /// Unregisters task as in processing state and raises event.
        /// </summary>
        /// <param name="id">Session ID.</param>
        protected virtual void UnregisterTaskAfterProcessing(Guid id)
        {
            bool unregistered = false;
            ITask task = null;
            lock (this.TaskSyncObj)
            {
                if (this.processedSessions.ContainsKey(id))
                {
                    task = this.processedSessions[id];
                    this.processedSessions.Remove(id);
                    // Both maps are updated together under the lock, so a task id and its session
                    // id are always added and removed as a pair.
                    this.processedTasks.Remove(task.TaskID);

                    unregistered = true;
                }
            }
            if (unregistered && task != null)
            {
                this.OnTaskFinished(new TaskInformationEventArgs(task));
            }
        }

        /// <summary>
        /// Internal method to start task processing.
        /// </summary>
        /// <param name="task">Task to start.</param>
        /// <param name="fullSynchronization">indicates whether it is necessary to sync all data or just changes since last synchro.</param>
        /// <param name="paramsObj">Additional data to save in Additional Info property.</param>
        /// <param name="abortIfStarted">Indicates whether it is necessary to abort the task if it's running
        /// or not complete the new processing if it's running.</param>
        /// <param name="schedule">Indicates whether method is called on task schedule running or not.</param>
        public virtual void DoTaskInternal(ITask task, bool fullSynchronization, bool abortIfStarted, bool schedule, object paramsObj)
        {
            // Checking external service
            IDataExchangeService service = this.DataExchangeService;
            // A silent service starts nothing and logs nothing.
            if (service != null && !service.IsSilentMode)
            {
                try
                {
                    // Check whether we are able to start another task or not
                    if (this.CanProcessTask(task, abortIfStarted, schedule))
                    {

                        // The description and the transport list are prepared outside the lock,
                        // because they may take a long time to build.
                        AsyncMethod starter =
                            delegate()
                            {
                                try
                                {
                                    // Generate data description
                                    IDataDescription description = this.GenerateDataDescription(task, fullSynchronization, paramsObj);
                                    if (description != null)
                                    {
                                        // Retrieve all available transports
                                        IClientTransport[] transports = service.ExchangeManager.GetAvailableClientTransports(description);
                                        if (transports != null && transports.Length > 0)
                                        {
                                            // Syncrhonize to trigger additional data exchange if required
                                            // Sync with the process
                                            lock (this.TaskSyncObj)
                                            {
                                                // The state may have changed while the description
                                                // was being built, so the check is repeated under
                                                // the lock. The same thread holds the lock across
                                                // the abort, the start and the registration.
                                                if (this.CanProcessTask(task, abortIfStarted, schedule)) // recheck for the recent state
                                                {
                                                    // Stopping the already working task
                                                    if (abortIfStarted)
                                                        this.AbortTask(task);

                                                    // This check runs again after the abort and without
                                                    // the abort option. It requires the old run to be
                                                    // gone before a new session starts.
                                                    if (this.CanProcessTask(task, false, schedule)) // recheck for the recent state
                                                    {
                                                        // Starting the new task
                                                        Guid sessionID = service.ExchangeManager.StartClientDataExchange(transports, description, new ExchangeFinishedDelegate(this.TaskProgressHandler));
                                                        // Register task before processing task
                                                        if (sessionID != Guid.Empty)
                                                        {
                                                            // The session is registered only after
                                                            // StartClientDataExchange returns an id.
                                                            // Registration takes the lock, which the same thread
                                                            // already holds, so a completion callback on another
                                                            // thread has to wait for it.
                                                            this.RegisterTaskBeforeProcessing(sessionID, task);
                                                            task.MarkTaskAsStarted();
                                                        }
                                                        else
                                                        {
                                                            // Log error
                                                            string eventText = "Task manager cannot start task!";
                                                            service.DataExchangeLogger.LogError(this, eventText, task.TaskID.ToString());
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Write error information
                                    string text = "Cannot execute task!";
                                    service.DataExchangeLogger.LogError(this, text, task.TaskID.ToString());
                                    service.DataExchangeLogger.LogException(this, e, task.TaskID.ToString());
                                }
                                return;
                            };

                        // Do Async invoke to speed up the initialization process of the current thread
                        if (schedule)
                            starter();
                        else
                            starter.BeginInvoke(null, null);
                    }
                }
                catch (Exception ex)
                {
                    // Write error information
                    string text = "Cannot execute task!";
                    service.DataExchangeLogger.LogError(this, text, task.TaskID.ToString());
                    service.DataExchangeLogger.LogException(this, ex, task.TaskID.ToString());
                }
            }
        }

        #endregion

        #region Event handling

        /// <summary>
        /// Raises DataDescriptionGenerated event.
        /// </summary>
        /// <param name="e">Event arguments, containing data description.</param>
        protected virtual void OnDataDescriptionGenerated(DataDescriptionGeneratedEventArgs e)
        {
            // The handler is invoked directly on the thread that raised the event, so a handler
            // that throws propagates into the caller.
            if (this.DataDescriptionGenerated != null)
            {
                this.DataDescriptionGenerated(this, e);
            }
        }

        /// <summary>
        /// Raises TaskRegistered event.
        /// </summary>
        /// <param name="e">Event arguments, containing task information.</param>
        protected virtual void OnTaskRegistered(TaskInformationEventArgs e)
        {
            if (this.TaskRegistered != null)
            {
                this.TaskRegistered(this, e);
            }
        }

        /// <summary>
        /// Raises TaskUnregistered event.
        /// </summary>
        /// <param name="e">Event arguments, containing task information.</param>
        protected virtual void OnTaskUnregistered(TaskInformationEventArgs e)
        {
            if (this.TaskUnregistered != null)
            {
                this.TaskUnregistered(this, e);
            }
        }

        /// <summary>
        /// Raises TaskStarted event.
        /// </summary>
        /// <param name="e">Event arguments, containing task information.</param>
        protected virtual void OnTaskStarted(TaskInformationEventArgs e)
        {
            if (this.TaskStarted != null)
            {
                this.TaskStarted(this, e);
            }
        }

        /// <summary>
        /// Raises TaskFinished event.
        /// </summary>
        /// <param name="e">Event arguments, containing task information.</param>
        protected virtual void OnTaskFinished(TaskInformationEventArgs e)
        {
            if (this.TaskFinished != null)
            {
                this.TaskFinished(this, e);
            }
        }

        #endregion
    }
}
