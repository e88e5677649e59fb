using System;
using System.Collections;
using DataExchange.Types;

namespace DataExchange.Interfaces
{
	/// <summary>
	/// Loads, schedules and runs data exchange tasks.
	/// </summary>
	public interface ITaskManager
	{
		/// <summary>
		/// Gets task info by task ID.
		/// </summary>
		ITask GetTask(int taskID);

		/// <summary>
		/// Gets copy of the list of registered tasks.
		/// </summary>
		ITask[] TaskList { get; }

		/// <summary>
		/// Gets count of the list of registered tasks.
		/// </summary>
		int TaskCount { get; }

		/// <summary>
		/// Gets map of the tasks that are being processed currently.
		/// </summary>
		ITask[] RunningTaskList { get; }

		/// <summary>
		/// Gets count of the list of the tasks that are being processed currently.
		/// </summary>
		int RunningTaskCount { get; }

		/// <summary>
		/// Gets synchronization object.
		/// </summary>
		object TaskSyncObj { get; }

		/// <summary>
		/// Registers new task (it is supposed that task is registered by a user, otherwise the task can be shifted internally).
		/// </summary>
		void RegisterTask(ITask task);

		/// <summary>
		/// Unregisters task.
		/// </summary>
		void UnregisterTask(ITask task);

		/// <summary>
		/// Unregisters task using its identifier.
		/// </summary>
		void UnregisterTask(int taskID);

		/// <summary>
		/// Raises when any task is registered.
		/// </summary>
		event TaskInformationEventHandler TaskRegistered;

		/// <summary>
		/// Raises when any task is unregistered.
		/// </summary>
		event TaskInformationEventHandler TaskUnregistered;

		/// <summary>
		/// Raises when any task is started.
		/// </summary>
		event TaskInformationEventHandler TaskStarted;

		/// <summary>
		/// Raises when any task is finished.
		/// </summary>
		event TaskInformationEventHandler TaskFinished;

		/// <summary>
		/// Processes task by its ID.
		/// </summary>
		void DoTask(int taskID);

		/// <summary>
		/// Processes task by its ID.
		/// </summary>
		void DoTask(int taskID, bool fullSynchronization, bool abortIfStarted);

		/// <summary>
		/// Processes task with specified identifier.
		/// </summary>
		void DoTask(ITask task);

		/// <summary>
		/// Processes task.
		/// </summary>
		void DoTask(ITask task, bool fullSynchronization, bool abortIfStarted);

		/// <summary>
		/// Checks whether task with specified identifier is being  processed currently.
		/// </summary>
		bool IsTaskInProcess(int taskID, bool unknownResult);

		/// <summary>
		/// Checks whether task with specified identifier is being  processed currently.
		/// </summary>
		bool IsTaskInProcess(ITask task, bool unknownResult);

		/// <summary>
		/// Starts specified schedule of tasks.
		/// </summary>
		Guid RunTaskSchedule(TaskSchedule schedule);

		/// <summary>
		/// Starts specified schedule of tasks.
		/// </summary>
		Guid RunTaskSchedule(TaskSchedule schedule, int timeout);

		/// <summary>
		/// Gets status of tasks ran previously by schedule with specified guid.
		/// </summary>
		Hashtable GetTaskScheduleStatus(Guid scheduleGuid);

		/// <summary>
		/// Aborts current task schedule if it's running.
		/// </summary>
		void AbortCurrentTaskSchedule();

		/// <summary>
		/// Gets current task schedule.
		/// </summary>
		TaskSchedule CurrentTaskSchedule { get; }

		/// <summary>
		/// Generates data full data description (based on whole task).
		/// </summary>
		IDataDescription GenerateDataDescription(ITask task);

		/// <summary>
		/// Generates data full data description (based on whole task).
		/// </summary>
		IDataDescription GenerateDataDescription(ITask task, bool fullSynchronization, object paramsObj);

		/// <summary>
		/// Raises if data description is generated.
		/// </summary>
		event DataDescriptionGeneratedEventHandler DataDescriptionGenerated;

		/// <summary>
		/// Updates task list from database.
		/// </summary>
		bool UpdateTaskList();

		/// <summary>
		/// Internal method to start task processing.
		/// </summary>
		void DoTaskInternal(ITask task, bool fullSynchronization, bool abortIfStarted, bool schedule, object paramsObj);
	}
}
