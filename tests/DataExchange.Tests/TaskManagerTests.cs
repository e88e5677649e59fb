/*
 * Exercises the process-wide TaskManager.Current against the shared fixture's database: loading
 * and registering tasks, running sessions through DoTask and task schedules, building data
 * descriptions and the full synchronization resume point. The constructor calls
 * ServiceFixture.Reset before each test, so every test begins with empty DETask, DETaskEmails and
 * adr00 tables and no registrations, and the collection attribute keeps tests from overlapping on
 * the single manager. Rows come from ServiceFixture.AddTask, whose defaults make a due periodic
 * task of site S1; session length is set through an ExchangeDuration setting and results are
 * awaited by polling with WaitFor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using DataExchange.Interfaces;
using DataExchange.Tasks;
using DataExchange.Types;
using Xunit;

namespace DataExchange.Tests
{
	/// <summary>
	/// What TaskManager does, and the rules it rests on.
	/// </summary>
	[Collection( "TaskManager" )]
	public class TaskManagerTests
	{
		/// <summary>
		/// Kept for its Service, which the database-target test asks for site identifiers.
		/// </summary>
		private readonly ServiceFixture fixture;
		private readonly TaskManager manager = TaskManager.Current;

		public TaskManagerTests( ServiceFixture fixture )
		{
			this.fixture = fixture;
			// Reset waits up to 20 seconds for running sessions before deleting rows, so a session
			// from an earlier test is not expected to write into the fresh tables.
			ServiceFixture.Reset();
		}

		/// <summary>
		/// A DataSet with one setting, as a task's AdditionalInfo.
		/// </summary>
		private static DataSet Settings( string name, string value )
		{
			DataSet settings = new DataSet();
			// SettingsParser stores the name/value pair in the DataSet; the tests pass
			// ExchangeDuration this way to control how long a session runs.
			SettingsParser.SetSetting( settings, name, value );
			return settings;
		}

		/// <summary>
		/// IDs of the registered tasks, in order.
		/// </summary>
		private List<int> TaskIds()
		{
			// TaskList is copied and the IDs sorted so the comparisons do not depend on
			// registration order.
			List<int> ids = new List<ITask>( manager.TaskList ).ConvertAll( delegate( ITask task ) { return task.TaskID; } );
			ids.Sort();
			return ids;
		}

		[Fact]
		public void UpdateTaskList_LoadsUnblockedRowsAndDropsInternalRegistrationsOfBlockedOnes()
		{
			ServiceFixture.AddTask( 101 );
			// "Blocked", 1 is a column/value pair added to AddTask's defaults, so row 102 must not
			// be loaded.
			ServiceFixture.AddTask( 102, "Blocked", 1 );
			ServiceFixture.AddTask( 103 );
			Assert.True( manager.UpdateTaskList() );
			Assert.Equal( new int[] { 101, 103 }, TaskIds().ToArray() );
			Assert.Equal( 2, manager.TaskCount );

			// Unregistering and registering 103 by hand makes it a registration from outside
			// UpdateTaskList; after both rows are blocked, only 101, loaded by UpdateTaskList, is
			// expected to be dropped.
			ITask byHand = manager.GetTask( 103 );
			manager.UnregisterTask( byHand );
			manager.RegisterTask( byHand );
			ServiceFixture.Sql( "update DETask set Blocked = 1 where ID in (101, 103)" );
			Assert.True( manager.UpdateTaskList() );
			Assert.Equal( new int[] { 103 }, TaskIds().ToArray() );
		}

		[Fact]
		public void GetTask_ReadsSettingsOfTheRowAndNullForMissingId()
		{
			// SourceProvider 2 is expected to give Connection_HOS, while DestProvider 0 keeps the
			// explicit DestConnectionName; EmailRecepientType 1 reads addresses from DETaskEmails.
			ServiceFixture.AddTask( 201, "SourceProvider", 2, "DestProvider", 0, "DestConnectionName", "Connection_COS", "EmailNotificationsEnabled", 1, "EmailRecepientType", 1 );
			// The second address carries surrounding spaces; the expected Emails value has them
			// trimmed and both joined by one comma.
			ServiceFixture.Sql( "insert into DETaskEmails (TaskID, Email) values (@ID, @First), (@ID, @Second)", "ID", 201, "First", "a@example.org", "Second", " b@example.org " );
			ITask task = manager.GetTask( 201 );
			Assert.Equal( "Connection_HOS", task.SrcConnectionName );
			Assert.Equal( "Connection_COS", task.DestConnectionName );
			Assert.Equal( "a@example.org,b@example.org", task.Emails );
			Assert.Null( manager.GetTask( 299 ) );
		}

		[Fact]
		public void RegisterAndUnregisterTask_RaiseEachEventOnce()
		{
			ServiceFixture.AddTask( 301 );
			int registered = 0, unregistered = 0;
			// Handlers stay attached to the shared manager after the test, so each one filters on
			// its own task ID to ignore other tests' tasks.
			manager.TaskRegistered += delegate( object sender, TaskInformationEventArgs e ) { if( e.Task.TaskID == 301 ) registered++; };
			manager.TaskUnregistered += delegate( object sender, TaskInformationEventArgs e ) { if( e.Task.TaskID == 301 ) unregistered++; };
			ITask task = manager.GetTask( 301 );
			manager.RegisterTask( task );
			Assert.Equal( 1, registered );
			manager.UnregisterTask( task );
			// A second unregistration, here by ID after the task is already gone, must not raise
			// the event again.
			manager.UnregisterTask( 301 );
			Assert.Equal( 1, unregistered );
			Assert.DoesNotContain( 301, TaskIds() );
		}

		[Fact]
		public void DoTask_RunsSessionAndMarksTaskCompleted()
		{
			ServiceFixture.AddTask( 401 );
			List<string> events = new List<string>();
			manager.TaskStarted += delegate( object sender, TaskInformationEventArgs e ) { if( e.Task.TaskID == 401 ) lock( events ) events.Add( "started" ); };
			manager.TaskFinished += delegate( object sender, TaskInformationEventArgs e ) { if( e.Task.TaskID == 401 ) lock( events ) events.Add( "finished" ); };
			ITask task = manager.GetTask( 401 );
			// DoTask is called by ID, yet the session is expected to run this same instance with
			// its AdditionalInfo, as the RunningTaskList check confirms.
			task.AdditionalInfo = Settings( "ExchangeDuration", "1500" );
			manager.DoTask( 401 );
			Assert.True( ServiceFixture.WaitFor( delegate() { return manager.IsTaskInProcess( 401, false ); } ) );
			Assert.Contains( task, manager.RunningTaskList );
			Assert.Equal( 1, manager.RunningTaskCount );
			// While the session runs, the row already shows Process.
			Assert.Equal( (int)TaskStatus.Process, ServiceFixture.Row( 401 )[ "TaskStatusID" ] );
			Assert.True( ServiceFixture.WaitFor( delegate() { lock( events ) return events.Contains( "finished" ); } ) );
			Assert.Equal( new string[] { "started", "finished" }, events.ToArray() );
			DataRow row = ServiceFixture.Row( 401 );
			Assert.Equal( (int)TaskStatus.Completed, row[ "TaskStatusID" ] );
			// Both timestamps must be written by the time the session finishes.
			Assert.False( row.IsNull( "LastRun" ) || row.IsNull( "StartTime" ) );
		}

		[Fact]
		public void DoTask_WithAbortOptionStopsRunningSessionAndStartsNewOne()
		{
			ServiceFixture.AddTask( 402 );
			List<string> events = new List<string>();
			manager.TaskStarted += delegate( object sender, TaskInformationEventArgs e ) { if( e.Task.TaskID == 402 ) lock( events ) events.Add( "started" ); };
			manager.TaskFinished += delegate( object sender, TaskInformationEventArgs e ) { if( e.Task.TaskID == 402 ) lock( events ) events.Add( "finished" ); };
			ITask task = manager.GetTask( 402 );
			// The long first duration keeps the session running when the abort call comes.
			task.AdditionalInfo = Settings( "ExchangeDuration", "8000" );
			manager.DoTask( task );
			Assert.True( ServiceFixture.WaitFor( delegate() { return manager.IsTaskInProcess( 402, false ); } ) );
			task.AdditionalInfo = Settings( "ExchangeDuration", "300" );
			// The third argument asks DoTask to abort the running session; the first session
			// should report finished and a second one start with the shorter duration, giving four
			// events inside a 6000 ms wait, shorter than the first duration.
			manager.DoTask( 402, false, true );
			Assert.True( ServiceFixture.WaitFor( delegate() { lock( events ) return events.Count == 4; }, 6000 ) );
			Assert.Equal( new string[] { "started", "finished", "started", "finished" }, events.ToArray() );
			Assert.Equal( (int)TaskStatus.Completed, ServiceFixture.Row( 402 )[ "TaskStatusID" ] );
		}

		[Fact]
		public void GenerateDataDescription_WritesTaskSettingsAndCallerParameters()
		{
			// DestProvider 1 is expected to give the target connection Connection_BOS, and
			// SchemaFile to become the TransformSchema of the transformation info.
			ServiceFixture.AddTask( 501, "TaskCode", "TC", "DestProvider", 1, "EventTable", "Orders,Lines", "SchemaFile", "task.xsl" );
			ITask task = manager.GetTask( 501 );
			DataDescriptionGeneratedEventArgs generated = null;
			DataDescriptionGeneratedEventHandler handler = delegate( object sender, DataDescriptionGeneratedEventArgs e ) { generated = e; };
			manager.DataDescriptionGenerated += handler;
			// false requests a partial synchronization, echoed in FullSynchronization; the
			// Hashtable's entries land in AdditionalInfo.
			IDataDescription description = manager.GenerateDataDescription( task, false, new Hashtable { { "Caller", "yes" } } );
			// The handler is removed right away so later events on the shared manager do not touch
			// this test's variables.
			manager.DataDescriptionGenerated -= handler;
			Assert.Same( description, generated.DataDescription );
			Assert.Same( task, generated.Task );
			Assert.False( generated.FullSynchronization );
			Assert.Equal( "Connection_BOS", SettingsParser.GetSetting( description.ProviderInfo, "ConnectionNameTarget" ) );
			Assert.Equal( "Orders,Lines", SettingsParser.GetSetting( description.DataInfo, "EventTable" ) );
			Assert.Equal( "CustomChangesDataProvider", SettingsParser.GetSetting( description.DataInfo, "SourceDataProviderID" ) );
			Assert.Equal( "501", SettingsParser.GetSetting( description.TaskInfo, "TaskID" ) );
			Assert.Equal( "yes", SettingsParser.GetSetting( description.AdditionalInfo, "Caller" ) );
			Assert.Equal( "task.xsl", SettingsParser.GetSetting( description.TransformationInfo, "TransformSchema" ) );
		}

		[Fact]
		public void GenerateDataDescription_TransformSchemaOfAdditionalInfoOverridesSchemaFile()
		{
			ServiceFixture.AddTask( 502, "SchemaFile", "task.xsl" );
			// A TransformSchema given by the caller wins over the row's SchemaFile.
			IDataDescription description = manager.GenerateDataDescription( manager.GetTask( 502 ), false, new Hashtable { { "TransformSchema", "caller.xsl" } } );
			Assert.Equal( "caller.xsl", SettingsParser.GetSetting( description.TransformationInfo, "TransformSchema" ) );
		}

		[Fact]
		public void GenerateDataDescription_DatabaseTargetRegistersSourceSiteForConnection()
		{
			ServiceFixture.AddTask( 503, "SiteCode", "S2", "DestProvider", DataProviderType.DataBase, "DestConnectionName", "Connection_COS" );
			Guid site = fixture.Service.GetSiteIdentifierByCode( "S2" );
			// GetSiteID is negative before the description is built and non-negative after, so
			// building it registers site S2 for the target connection.
			Assert.True( fixture.Service.GetSiteID( site, "Connection_COS" ) < 0 );
			Assert.NotNull( manager.GenerateDataDescription( manager.GetTask( 503 ) ) );
			Assert.True( fixture.Service.GetSiteID( site, "Connection_COS" ) >= 0 );
		}

		[Fact]
		public void RunTaskSchedule_GivesEmptyStatusAtOnceAndEachTaskStatusWhenDone()
		{
			ServiceFixture.AddTask( 601 );
			TaskSchedule schedule = new TaskSchedule( new int[] { 601 }, false, false, false, false, new Hashtable { { "ExchangeDuration", "300" } } );
			Guid guid = manager.RunTaskSchedule( schedule );
			// The schedule runs in the background, so its status table is empty right after
			// RunTaskSchedule returns.
			Assert.Empty( manager.GetTaskScheduleStatus( guid ) );
			Assert.True( ServiceFixture.WaitFor( delegate() { return manager.CurrentTaskSchedule != null; } ) );
			Assert.Equal( guid, manager.CurrentTaskSchedule.ScheduleGuid );
			Hashtable status = null;
			// The status table maps task ID to TaskStatus and is only filled once the task ends;
			// CurrentTaskSchedule is expected back to null by then.
			Assert.True( ServiceFixture.WaitFor( delegate() { return ( status = manager.GetTaskScheduleStatus( guid ) ) != null && status.Count > 0; }, 30000 ) );
			Assert.Equal( TaskStatus.Completed, status[ 601 ] );
			Assert.Null( manager.CurrentTaskSchedule );
		}

		[Fact]
		public void RunTaskSchedule_WithNoTasksLeavesNoStatus()
		{
			// With no task IDs the schedule is expected to leave no status entry at all, so the
			// lookup turns null within 5 seconds.
			Guid guid = manager.RunTaskSchedule( new TaskSchedule( new int[0], false, false, false, false, null ) );
			Assert.True( ServiceFixture.WaitFor( delegate() { return manager.GetTaskScheduleStatus( guid ) == null; }, 5000 ) );
		}

		[Fact]
		public void AbortCurrentTaskSchedule_StopsSessionLeavingTaskErrorAndRemovesStatus()
		{
			ServiceFixture.AddTask( 602 );
			// A long session keeps task 602 in process long enough for the abort.
			TaskSchedule schedule = new TaskSchedule( new int[] { 602 }, false, false, false, false, new Hashtable { { "ExchangeDuration", "60000" } } );
			Guid guid = manager.RunTaskSchedule( schedule );
			Assert.True( ServiceFixture.WaitFor( delegate() { return manager.IsTaskInProcess( 602, false ); } ) );
			manager.AbortCurrentTaskSchedule();
			// Aborting must end the session and remove the schedule's status; the interrupted
			// task's row is left at Error.
			Assert.True( ServiceFixture.WaitFor( delegate() { return !manager.IsTaskInProcess( 602, false ) && manager.GetTaskScheduleStatus( guid ) == null; } ) );
			Assert.Equal( (int)TaskStatus.Error, ServiceFixture.Row( 602 )[ "TaskStatusID" ] );
		}

		[Fact]
		public void FullSynchro_SavesResumePointWhileRunningClearsItWhenDoneAndRestoresIt()
		{
			// FullSynchroFirstTime 1 forces a full synchronization over the single table
			// Customers.
			ServiceFixture.AddTask( 701, "FullSynchroFirstTime", 1, "EventTable", "Customers" );
			ITask task = manager.GetTask( 701 );
			task.AdditionalInfo = Settings( "ExchangeDuration", "3000" );
			manager.DoTask( task );
			// RefreshTask reloads the row on each poll; while the session runs, TaskSpecificData
			// is expected to hold the resume point, table Customers and last ID 1.
			Assert.True( ServiceFixture.WaitFor( delegate() { return task.RefreshTask() && task.TaskSpecificData.Contains( "DataProvider:FullSynchroLastTable=Customers" ); } ) );
			Assert.Equal( "1", SettingsParser.GetParametersFromString( task.TaskSpecificData )[ "DataProvider:FullSynchroLastId" ] );
			Assert.True( ServiceFixture.WaitFor( delegate() { return !manager.IsTaskInProcess( 701, false ); } ) );
			DataRow row = ServiceFixture.Row( 701 );
			// Once the session ends, the resume point is cleared and LastFullSynchroStatusID
			// records Completed.
			Assert.True( row.IsNull( "TaskSpecificData" ) );
			Assert.Equal( (int)TaskStatus.Completed, row[ "LastFullSynchroStatusID" ] );

			// TaskSpecificData holds space-separated name=value pairs; with
			// TaskManager:RestoreFullSynchro=1 the saved point is expected in the description's
			// Properties, the last ID as the integer 7.
			ServiceFixture.AddTask( 702, "TaskSpecificData", "DataProvider:FullSynchroLastTable=Orders DataProvider:FullSynchroLastId=7 TaskManager:RestoreFullSynchro=1" );
			IDataDescription description = manager.GenerateDataDescription( manager.GetTask( 702 ), true, null );
			Assert.Equal( 7, description.Properties[ "DataProvider:FullSynchroLastId" ] );
			Assert.Equal( "Orders", description.Properties[ "DataProvider:FullSynchroLastTable" ] );
		}

		[Fact]
		public void DoTask_RefusesUnknownSiteAndConfigurationListNotEnabled()
		{
			ServiceFixture.AddTask( 801, "SiteCode", "ZZ" );
			ServiceFixture.AddTask( 802, "ConfigurationList", "CfgA,CfgX" );
			// The space after the comma is expected to be ignored, so both configurations of 803
			// count as enabled, while CfgX of 802 does not.
			ServiceFixture.AddTask( 803, "ConfigurationList", "CfgA, CfgB" );
			List<int> started = new List<int>();
			manager.TaskStarted += delegate( object sender, TaskInformationEventArgs e ) { lock( started ) started.Add( e.Task.TaskID ); };
			manager.DoTask( 801 );
			manager.DoTask( 802 );
			manager.DoTask( 803 );
			// Waiting for 803 to start and for all sessions to end gives the refused tasks time to
			// have started if they were going to.
			Assert.True( ServiceFixture.WaitFor( delegate() { lock( started ) return started.Contains( 803 ) && manager.RunningTaskCount == 0; } ) );
			Assert.Equal( new int[] { 803 }, started.ToArray() );
		}

		[Fact]
		public void GetTask_OfBlockedTaskGivesNullAndLogsErrorWhileLoadedOneKeepsItsRow()
		{
			ServiceFixture.AddTask( 901 );
			ITask task = manager.GetTask( 901 );
			// Blocking and renaming the row after GetTask makes RefreshTask fail, and the loaded
			// task keeps its old name.
			ServiceFixture.Sql( "update DETask set Blocked = 1, TaskName = 'Renamed' where ID = 901" );
			Assert.False( task.RefreshTask() );
			Assert.Equal( "Task 901", task.TaskName );

			ServiceFixture.AddTask( 902, "Blocked", 1 );
			StringWriter log = new StringWriter();
			TextWriter console = Console.Out;
			// Console output is captured to check the log line; the finally block restores it even
			// if the assert throws.
			Console.SetOut( log );
			try
			{
				Assert.Null( manager.GetTask( 902 ) );
			}
			finally
			{
				Console.SetOut( console );
			}
			Assert.Contains( "Task manager cannot find task with ID=[902]", log.ToString() );
		}
	}
}
