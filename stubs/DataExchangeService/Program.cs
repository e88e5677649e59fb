// Stand-in for the host of the data exchange service: its part of the start, which registers the
// service, loads the tasks and runs the due ones again and again.
using System.Threading;
using DataExchange.Interfaces;
using DataExchange.Tasks;
using DataExchange.Types;

namespace DataExchange.Service
{
	/// <summary>
	/// Starts the data exchange service.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Hands the service to the task manager, then every DETaskPollInterval seconds loads the
		/// task list and runs each due task, until the process is stopped.
		/// </summary>
		static void Main()
		{
			DataExchangeService service = new DataExchangeService();
			DataExchangeServiceProvider.SetDataExchangeService( service );
			TaskManager manager = TaskManager.Current;
			manager.TaskStarted += delegate( object sender, TaskInformationEventArgs e )
			{
				service.DataExchangeLogger.LogInformation( manager, string.Format( "Task [{0}] {1} started", e.Task.TaskID, e.Task.TaskName ) );
			};
			manager.TaskFinished += delegate( object sender, TaskInformationEventArgs e )
			{
				service.DataExchangeLogger.LogInformation( manager, string.Format( "Task [{0}] {1} finished", e.Task.TaskID, e.Task.TaskName ) );
			};
			int pollInterval = SettingsParser.GetAppSetting( "DETaskPollInterval", 10 );
			service.DataExchangeLogger.LogInformation( manager, string.Format( "Data exchange service started, polling every {0} seconds", pollInterval ) );
			while( true )
			{
				manager.UpdateTaskList();
				foreach( ITask task in manager.TaskList )
					if( task.IsItTimeForRunTask )
						manager.DoTask( task );
				Thread.Sleep( pollInterval * 1000 );
			}
		}
	}
}
