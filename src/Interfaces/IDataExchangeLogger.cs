using System;

namespace DataExchange.Interfaces
{
	/// <summary>
	/// Log of the data exchange service.
	/// </summary>
	public interface IDataExchangeLogger
	{
		/// <summary>
		/// Logs information.
		/// </summary>
		void LogInformation( object sender, string text );

		/// <summary>
		/// Logs a warning about a task.
		/// </summary>
		void LogWarning( object sender, string text, string taskId );

		/// <summary>
		/// Logs an error.
		/// </summary>
		void LogError( object sender, string text );

		/// <summary>
		/// Logs an error about a task.
		/// </summary>
		void LogError( object sender, string text, string taskId );

		/// <summary>
		/// Logs an exception.
		/// </summary>
		void LogException( object sender, Exception exception );

		/// <summary>
		/// Logs an exception about a task.
		/// </summary>
		void LogException( object sender, Exception exception, string taskId );
	}
}
