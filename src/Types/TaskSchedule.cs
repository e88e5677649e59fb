using System;

namespace DataExchange.Types
{
	/// <summary>
	/// A schedule of tasks run together by the task manager.
	/// </summary>
	public class TaskSchedule
	{
		/// <summary>
		/// IDs of the tasks to run.
		/// </summary>
		public int[] Tasks
		{
			get
			{
				return tasks;
			}
		}

		/// <summary>
		/// Indicates whether the schedule stops every other task and runs alone.
		/// </summary>
		public bool ExclusiveExecutionMode
		{
			get
			{
				return exclusiveExecutionMode;
			}
		}

		/// <summary>
		/// Indicates whether the tasks synchronize all data.
		/// </summary>
		public bool FullSynchronization
		{
			get
			{
				return fullSynchronization;
			}
		}

		/// <summary>
		/// Indicates whether the server is set to safe mode before the tasks start.
		/// </summary>
		public bool SafeModeBeforeStart
		{
			get
			{
				return safeModeBeforeStart;
			}
		}

		/// <summary>
		/// Indicates whether the server is set back to normal mode when the schedule ends.
		/// </summary>
		public bool NormalModeAfterComplete
		{
			get
			{
				return normalModeAfterComplete;
			}
		}

		/// <summary>
		/// Additional data handed to each task's data description.
		/// </summary>
		public object ScheduleParamsObject
		{
			get
			{
				return scheduleParamsObject;
			}
		}

		/// <summary>
		/// Identifier of the schedule.
		/// </summary>
		public Guid ScheduleGuid
		{
			get
			{
				return scheduleGuid;
			}
		}

		/// <summary>
		/// Returns an equal copy with the same identifier.
		/// </summary>
		public TaskSchedule Copy()
		{
			TaskSchedule copy = new TaskSchedule( tasks == null ? null : (int[])tasks.Clone(), exclusiveExecutionMode, fullSynchronization, safeModeBeforeStart, normalModeAfterComplete, scheduleParamsObject );
			copy.scheduleGuid = scheduleGuid;
			return copy;
		}

		private readonly int[] tasks;
		private readonly bool exclusiveExecutionMode;
		private readonly bool fullSynchronization;
		private readonly bool safeModeBeforeStart;
		private readonly bool normalModeAfterComplete;
		private readonly object scheduleParamsObject;
		private Guid scheduleGuid = Guid.NewGuid();

		/// <summary>
		/// By task IDs and options.
		/// </summary>
		public TaskSchedule( int[] tasks, bool exclusiveExecutionMode, bool fullSynchronization, bool safeModeBeforeStart, bool normalModeAfterComplete, object scheduleParamsObject )
		{
			this.tasks = tasks;
			this.exclusiveExecutionMode = exclusiveExecutionMode;
			this.fullSynchronization = fullSynchronization;
			this.safeModeBeforeStart = safeModeBeforeStart;
			this.normalModeAfterComplete = normalModeAfterComplete;
			this.scheduleParamsObject = scheduleParamsObject;
		}
	}
}
