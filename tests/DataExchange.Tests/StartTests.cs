/*
 * Runs the built DataExchangeService.exe as a separate process against a fresh TdsServer on an
 * in-memory database, seeds three periodic tasks, then polls both the database and the captured
 * standard output until the two tasks of site S1 have completed and been logged. The unknown-site
 * task must stay NotStarted. The finally block kills the child process and stops the server
 * whatever the asserts do.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using DataExchange.Interfaces;
using SqlServer;
using Xunit;

namespace DataExchange.Tests
{
	/// <summary>
	/// The start: the host's Main, run as its own process on the settings of its App.config.
	/// </summary>
	[Collection( "TaskManager" )]
	public class StartTests
	{
		[Fact]
		public void Main_RunsDueTasksOfKnownSitesAndLogsThem()
		{
			string exe = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "DataExchangeService.exe" );
			// The connection string comes from the executable's own config, not this assembly's,
			// so the server listens where the child will connect; the port is the text after the
			// comma in DataSource, e.g. "host,1433" gives 1433.
			string connectionString = ConfigurationManager.OpenExeConfiguration( exe ).ConnectionStrings.ConnectionStrings[ "Connection_Default" ].ConnectionString;
			TdsServer server = new TdsServer( int.Parse( new SqlConnectionStringBuilder( connectionString ).DataSource.Split( ',' )[ 1 ] ), ":memory:", Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "schema.sql" ) );
			server.Start();
			Process process = null;
			StringBuilder log = new StringBuilder();
			try
			{
				string insert = "insert into DETask (ID, TaskName, SiteCode, TaskStatusID, Period, IsRunOnce, EventTable, FullSynchroFirstTime) values (@ID, @Name, @Site, @Status, 3600, 0, @Tables, @Full)";
				ServiceFixture.SqlOn( connectionString, insert, "ID", 1, "Name", "Partial", "Site", "S1", "Status", (int)TaskStatus.NotStarted, "Tables", "Orders", "Full", 0 );
				ServiceFixture.SqlOn( connectionString, insert, "ID", 2, "Name", "Full copy", "Site", "S1", "Status", (int)TaskStatus.NotStarted, "Tables", "Orders,Customers", "Full", 1 );
				// Site ZZ is not a known site, so this row is expected to be skipped by the
				// service.
				ServiceFixture.SqlOn( connectionString, insert, "ID", 3, "Name", "Unknown site", "Site", "ZZ", "Status", (int)TaskStatus.NotStarted, "Tables", "Orders", "Full", 0 );
				ProcessStartInfo start = new ProcessStartInfo( "mono", "\"" + exe + "\"" );
				start.UseShellExecute = false;
				start.RedirectStandardOutput = true;
				process = Process.Start( start );
				// Output lines arrive on a callback thread while the test thread reads the log,
				// hence the lock around the append and the polling read.
				process.OutputDataReceived += delegate( object sender, DataReceivedEventArgs e ) { lock( log ) log.AppendLine( e.Data ); };
				process.BeginOutputReadLine();
				// Exactly two Completed rows are awaited, up to the default 20 seconds; task 3 is
				// checked separately below.
				Assert.True( ServiceFixture.WaitFor( delegate() { return ServiceFixture.SqlOn( connectionString, "select ID from DETask where TaskStatusID = @Status", "Status", (int)TaskStatus.Completed ).Rows.Count == 2; } ) );
				DataTable unknown = ServiceFixture.SqlOn( connectionString, "select * from DETask where ID = @ID", "ID", 3 );
				Assert.Equal( (int)TaskStatus.NotStarted, unknown.Rows[ 0 ][ "TaskStatusID" ] );
				Assert.True( ServiceFixture.WaitFor( delegate() { lock( log ) return log.ToString().Contains( "Task [2] Full copy finished" ); } ) );
				Assert.Contains( "Task [1] Partial started", log.ToString() );
			}
			finally
			{
				// Process is null when Process.Start threw, and the server is still stopped in
				// that case.
				if( process != null )
					process.Kill();
				server.Stop();
			}
		}
	}
}
