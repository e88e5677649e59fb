// Stand-in for the log of the data exchange service: one console line a call.
using System;
using DataExchange.Interfaces;

namespace DataExchange.Service
{
	/// <summary>
	/// Writes time, level, sender type, task id and text to the console.
	/// </summary>
	public class ConsoleLogger : IDataExchangeLogger
	{
		/// <summary>
		/// Logs information.
		/// </summary>
		public void LogInformation( object sender, string text )
		{
			Write( "INFO", sender, null, text );
		}

		/// <summary>
		/// Logs a warning about a task.
		/// </summary>
		public void LogWarning( object sender, string text, string taskId )
		{
			Write( "WARNING", sender, taskId, text );
		}

		/// <summary>
		/// Logs an error.
		/// </summary>
		public void LogError( object sender, string text )
		{
			Write( "ERROR", sender, null, text );
		}

		/// <summary>
		/// Logs an error about a task.
		/// </summary>
		public void LogError( object sender, string text, string taskId )
		{
			Write( "ERROR", sender, taskId, text );
		}

		/// <summary>
		/// Logs an exception in full.
		/// </summary>
		public void LogException( object sender, Exception exception )
		{
			Write( "EXCEPTION", sender, null, exception.ToString() );
		}

		/// <summary>
		/// Logs an exception about a task in full.
		/// </summary>
		public void LogException( object sender, Exception exception, string taskId )
		{
			Write( "EXCEPTION", sender, taskId, exception.ToString() );
		}

		/// <summary>
		/// Writes one line.
		/// </summary>
		private static void Write( string level, object sender, string taskId, string text )
		{
			Console.WriteLine( "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}: {4}", DateTime.Now, level, sender == null ? "-" : sender.GetType().Name, taskId == null ? string.Empty : " [task " + taskId + "]", text );
		}
	}
}
