using System;

namespace DataExchange.Interfaces
{
	/// <summary>
	/// Handles events about a task.
	/// </summary>
	public delegate void TaskInformationEventHandler( object sender, TaskInformationEventArgs e );

	/// <summary>
	/// Arguments of the events about a task.
	/// </summary>
	public class TaskInformationEventArgs : EventArgs
	{
		/// <summary>
		/// The task the event is about.
		/// </summary>
		public ITask Task
		{
			get
			{
				return task;
			}
		}

		private readonly ITask task;

		/// <summary>
		/// By task.
		/// </summary>
		/// <param name="task"></param>
		public TaskInformationEventArgs( ITask task )
		{
			this.task = task;
		}
	}
}
