namespace DataExchange.Types
{
	/// <summary>
	/// Codes of DETask.SourceProvider and DETask.DestProvider.
	/// </summary>
	public static class DataProviderType
	{
		/// <summary>
		/// External database named by the task's connection name.
		/// </summary>
		public const int DataBase = 0;

		/// <summary>
		/// BizTalk server.
		/// </summary>
		public const int BizTalk = 5;
	}
}
