namespace DataExchange.Interfaces
{
	/// <summary>
	/// Task states, as stored in DETask.TaskStatusID.
	/// </summary>
	public enum TaskStatus
	{
		None = 0,
		NotStarted = 1,
		Waited = 2,
		Process = 3,
		P_InProcess = 4,
		Completed = 5,
		Error = 6
	}
}
