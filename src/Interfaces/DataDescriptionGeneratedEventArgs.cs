using System;

namespace DataExchange.Interfaces
{
	/// <summary>
	/// Handles the generation of a data description.
	/// </summary>
	public delegate void DataDescriptionGeneratedEventHandler( object sender, DataDescriptionGeneratedEventArgs e );

	/// <summary>
	/// Arguments of the event raised when a data description is generated.
	/// </summary>
	public class DataDescriptionGeneratedEventArgs : EventArgs
	{
		/// <summary>
		/// The generated data description.
		/// </summary>
		public IDataDescription DataDescription
		{
			get
			{
				return dataDescription;
			}
		}

		/// <summary>
		/// The task the description is generated for.
		/// </summary>
		public ITask Task
		{
			get
			{
				return task;
			}
		}

		/// <summary>
		/// Indicates whether all data is synchronized.
		/// </summary>
		public bool FullSynchronization
		{
			get
			{
				return fullSynchronization;
			}
		}

		private readonly IDataDescription dataDescription;
		private readonly ITask task;
		private readonly bool fullSynchronization;

		/// <summary>
		/// By description, task and synchronization mode.
		/// </summary>
		public DataDescriptionGeneratedEventArgs( IDataDescription dataDescription, ITask task, bool fullSynchronization )
		{
			this.dataDescription = dataDescription;
			this.task = task;
			this.fullSynchronization = fullSynchronization;
		}
	}
}
