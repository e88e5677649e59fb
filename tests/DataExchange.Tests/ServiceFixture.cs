using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using DataExchange.Interfaces;
using DataExchange.Tasks;
using DataExchange.Types;
using SqlServer;
using Xunit;

namespace DataExchange.Tests
{
	/// <summary>
	/// The SQL stand-in on an in-memory database made from src/schema.sql, and the host stand-in
	/// handed to the task manager, as the program joins them.
	/// </summary>
	public class ServiceFixture : IDisposable
	{
		/// <summary>
		/// The hosting service the task manager runs on.
		/// </summary>
		public readonly DataExchange.Service.DataExchangeService Service = new DataExchange.Service.DataExchangeService();

		private readonly TdsServer server;

		/// <summary>
		/// Starts the SQL stand-in on the port of the App.config and hands in the service.
		/// </summary>
		public ServiceFixture()
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder( ConfigurationManager.ConnectionStrings[ "Connection_Default" ].ConnectionString );
			server = new TdsServer( int.Parse( builder.DataSource.Split( ',' )[ 1 ] ), ":memory:", Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "schema.sql" ) );
			server.Start();
			DataExchangeServiceProvider.SetDataExchangeService( Service );
		}

		/// <summary>
		/// Stops the SQL stand-in.
		/// </summary>
		public void Dispose()
		{
			server.Stop();
		}

		/// <summary>
		/// Waits until no session runs, then empties the tables and the task manager's registrations.
		/// </summary>
		public static void Reset()
		{
			WaitFor( delegate() { return TaskManager.Current.RunningTaskCount == 0; } );
			Sql( "delete from DETask; delete from DETaskEmails; delete from adr00" );
			foreach( ITask task in TaskManager.Current.TaskList )
				TaskManager.Current.UnregisterTask( task );
		}

		/// <summary>
		/// Adds a due periodic task of site S1; column/value pairs add or replace columns.
		/// </summary>
		public static void AddTask( int id, params object[] columnsAndValues )
		{
			Dictionary<string, object> columns = new Dictionary<string, object>();
			columns[ "ID" ] = id;
			columns[ "TaskName" ] = "Task " + id;
			columns[ "SiteCode" ] = "S1";
			columns[ "TaskStatusID" ] = (int)TaskStatus.Completed;
			columns[ "Period" ] = 3600;
			columns[ "IsRunOnce" ] = 0;
			columns[ "EventTable" ] = "Orders";
			for( int i = 0; i < columnsAndValues.Length; i += 2 )
				columns[ (string)columnsAndValues[ i ] ] = columnsAndValues[ i + 1 ];
			List<object> parameters = new List<object>();
			foreach( KeyValuePair<string, object> column in columns )
			{
				parameters.Add( column.Key );
				parameters.Add( column.Value );
			}
			Sql( string.Format( "insert into DETask ({0}) values (@{1})", string.Join( ", ", columns.Keys ), string.Join( ", @", columns.Keys ) ), parameters.ToArray() );
		}

		/// <summary>
		/// Runs SQL with name/value parameter pairs and returns its first result table.
		/// </summary>
		public static DataTable Sql( string sql, params object[] namesAndValues )
		{
			return SqlOn( ConfigurationManager.ConnectionStrings[ "Connection_Default" ].ConnectionString, sql, namesAndValues );
		}

		/// <summary>
		/// Runs SQL on the given connection with name/value parameter pairs and returns its first result table.
		/// </summary>
		public static DataTable SqlOn( string connectionString, string sql, params object[] namesAndValues )
		{
			using( SqlConnection connection = new SqlConnection( connectionString ) )
			using( SqlCommand command = new SqlCommand( sql, connection ) )
			{
				for( int i = 0; i < namesAndValues.Length; i += 2 )
					command.Parameters.Add( new SqlParameter( (string)namesAndValues[ i ], namesAndValues[ i + 1 ] ?? DBNull.Value ) );
				DataSet result = new DataSet();
				new SqlDataAdapter( command ).Fill( result );
				return result.Tables.Count > 0 ? result.Tables[ 0 ] : null;
			}
		}

		/// <summary>
		/// Reads a task's DETask row.
		/// </summary>
		public static DataRow Row( int id )
		{
			return Sql( "select * from DETask where ID = @ID", "ID", id ).Rows[ 0 ];
		}

		/// <summary>
		/// Waits up to the timeout for the condition.
		/// </summary>
		/// <returns>Whether the condition came true.</returns>
		public static bool WaitFor( Func<bool> condition, int timeout = 20000 )
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds( timeout );
			while( !condition() )
			{
				if( DateTime.UtcNow > end )
					return false;
				Thread.Sleep( 50 );
			}
			return true;
		}
	}

	/// <summary>
	/// The tests share the one task manager of the process, so they run one at a time.
	/// </summary>
	[CollectionDefinition( "TaskManager" )]
	public class TaskManagerCollection : ICollectionFixture<ServiceFixture>
	{
	}
}
