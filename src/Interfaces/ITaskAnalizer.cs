namespace DataExchange.Interfaces
{
	/// <summary>
	/// Fills a data description with what a task needs.
	/// </summary>
	public interface ITaskAnalizer
	{
		/// <summary>
		/// Fills the data description for the task.
		/// </summary>
		/// <returns>The filled data description.</returns>
		IDataDescription FillDataDescriptionForTask( ITask task, IDataDescription dataDescription );
	}
}
