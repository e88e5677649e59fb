namespace DataExchange.Interfaces
{
	/// <summary>
	/// Type of the email recipients of a task (DETask.EmailRecepientType).
	/// </summary>
	public enum RecipientType
	{
		/// <summary>
		/// The shared address of adr00; any other stored value selects the task's DETaskEmails list.
		/// </summary>
		StationIDof9999 = 0
	}
}
