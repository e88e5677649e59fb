/*
 * Drives single tasks taken from TaskManager.Current.GetTask and checks what their ITask members
 * write to or read from the DETask row: status marks, the full synchronization decision,
 * task-specific data, run timing and e-mail recipients. Reset runs before each test, and each row
 * is made from ServiceFixture.AddTask's defaults with per-test column overrides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using DataExchange.Interfaces;
using DataExchange.Tasks;
using DataExchange.Types;
using Xunit;

namespace DataExchange.Tests
{
	/// <summary>
	/// What a task does through ITask, and the rules it rests on.
	/// </summary>
	[Collection( "TaskManager" )]
	public class TaskTests
	{
		private readonly TaskManager manager = TaskManager.Current;

		public TaskTests( ServiceFixture fixture )
		{
			ServiceFixture.Reset();
		}

		[Fact]
		public void MarkTask_WritesStatusTimesAndFullSynchroColumns()
		{
			// With FullSynchroFirstTime 1, a failed completion writes Error into both status
			// columns and sets LastRun and LastFullSynchroTime; StartTime is set at start, LastRun
			// only at completion.
			ServiceFixture.AddTask( 1001, "FullSynchroFirstTime", 1 );
			ITask task = manager.GetTask( 1001 );
			Assert.True( task.MarkTaskAsWaited() );
			Assert.Equal( (int)TaskStatus.Waited, ServiceFixture.Row( 1001 )[ "TaskStatusID" ] );
			Assert.True( task.MarkTaskAsStarted() );
			DataRow row = ServiceFixture.Row( 1001 );
			Assert.Equal( (int)TaskStatus.Process, row[ "TaskStatusID" ] );
			Assert.False( row.IsNull( "StartTime" ) );
			Assert.True( row.IsNull( "LastRun" ) );
			Assert.True( task.MarkTaskAsCompleted( false ) );
			row = ServiceFixture.Row( 1001 );
			Assert.Equal( (int)TaskStatus.Error, row[ "TaskStatusID" ] );
			Assert.Equal( (int)TaskStatus.Error, row[ "LastFullSynchroStatusID" ] );
			Assert.False( row.IsNull( "LastRun" ) || row.IsNull( "LastFullSynchroTime" ) );
			Assert.True( task.MarkTaskAsCompleted( true ) );
			Assert.Equal( (int)TaskStatus.Completed, ServiceFixture.Row( 1001 )[ "TaskStatusID" ] );
		}

		[Fact]
		public void MarkTask_InServerBasedModeKeepsInProcessStatusOnFailedAttempt()
		{
			// A row starting at P_InProcess keeps that status after a failed completion, though
			// LastRun and StartTime are still written.
			ServiceFixture.AddTask( 1002, "TaskStatusID", (int)TaskStatus.P_InProcess );
			ITask task = manager.GetTask( 1002 );
			// With neither FullSynchroFirstTime nor LastFullSynchroTime set, the task is still
			// expected to need a full synchronization.
			Assert.Equal( 1, task.IsFullSynchroFirstTime );
			Assert.True( task.MarkTaskAsStarted() );
			Assert.True( task.MarkTaskAsCompleted( false ) );
			DataRow row = ServiceFixture.Row( 1002 );
			Assert.Equal( (int)TaskStatus.P_InProcess, row[ "TaskStatusID" ] );
			Assert.False( row.IsNull( "LastRun" ) || row.IsNull( "StartTime" ) );
		}

		[Fact]
		public void IsFullSynchroFirstTime_ByRowFlagAndByFullSynchroPeriod()
		{
			DateTime day = new DateTime( 2026, 3, 1 );
			ServiceFixture.AddTask( 1101, "FullSynchroFirstTime", 1 );
			// With FullSynchroPeriod 86400 seconds, one day, a LastRun 25 hours after
			// LastFullSynchroTime is past the period and gives 1, while 23 hours gives 0.
			ServiceFixture.AddTask( 1102, "FullSynchroPeriod", 86400, "LastFullSynchroTime", day, "LastRun", day.AddHours( 25 ) );
			ServiceFixture.AddTask( 1103, "FullSynchroPeriod", 86400, "LastFullSynchroTime", day, "LastRun", day.AddHours( 23 ) );
			Assert.Equal( 1, manager.GetTask( 1101 ).IsFullSynchroFirstTime );
			Assert.Equal( 1, manager.GetTask( 1102 ).IsFullSynchroFirstTime );
			Assert.Equal( 0, manager.GetTask( 1103 ).IsFullSynchroFirstTime );
		}

		[Fact]
		public void SetSpecificData_ChangesParametersByDictionaryAndStoresStringAsGiven()
		{
			ServiceFixture.AddTask( 1201, "TaskSpecificData", "a=1 b=2" );
			ITask task = manager.GetTask( 1201 );
			// A null value removes b, a is replaced and c is added with its space kept, so the
			// stored string parses back to exactly two pairs.
			Assert.True( task.SetSpecificData( new Hashtable { { "a", "9" }, { "b", null }, { "c", "x y" } } ) );
			Dictionary<string, string> parameters = SettingsParser.GetParametersFromString( (string)ServiceFixture.Row( 1201 )[ "TaskSpecificData" ] );
			Assert.Equal( 2, parameters.Count );
			Assert.Equal( "9", parameters[ "a" ] );
			Assert.Equal( "x y", parameters[ "c" ] );

			// A string argument is stored unchanged; the single-quoted value keeps its inner = and
			// ; so p2 parses to the inner text.
			string given = "p2= 'p1=100;p2=\"pp100\"'";
			Assert.True( task.SetSpecificData( (object)given ) );
			Assert.Equal( given, ServiceFixture.Row( 1201 )[ "TaskSpecificData" ] );
			Assert.Equal( "p1=100;p2=\"pp100\"", SettingsParser.GetParametersFromString( task.TaskSpecificData )[ "p2" ] );
		}

		[Fact]
		public void IsItTimeForRunTask_PeriodicDueAndNotDueAndAbsoluteScheduleNextRun()
		{
			DateTime now = DateTime.UtcNow;
			// Against the default Period of 3600 seconds, a LastRun two hours ago is due and one
			// ten minutes ago is not.
			ServiceFixture.AddTask( 1301, "LastRun", now.AddHours( -2 ) );
			ServiceFixture.AddTask( 1302, "LastRun", now.AddMinutes( -10 ) );
			// IsRunOnce 2 makes the task non-periodic; from 12:30 the next run is expected at
			// 13:00, the next step counted from the 10:00 anchor.
			ServiceFixture.AddTask( 1303, "IsRunOnce", 2, "AbsoluteSchedulingTime", new DateTime( 2026, 1, 1, 10, 0, 0 ), "ExecuteEveryType", 3, "ExecuteEveryNumber", 1 );
			Assert.True( manager.GetTask( 1301 ).IsItTimeForRunTask );
			Assert.False( manager.GetTask( 1302 ).IsItTimeForRunTask );
			ITask absolute = manager.GetTask( 1303 );
			Assert.Equal( new DateTime( 2026, 1, 1, 13, 0, 0 ), absolute.GetNextAbsoluteRunTime( new DateTime( 2026, 1, 1, 12, 30, 0 ) ) );
			Assert.True( absolute.IsItTimeForRunTask );
			Assert.False( absolute.IsTaskPeriodical );
		}

		[Fact]
		public void Emails_OfStationRecipientTypeReadsSharedAddress()
		{
			// With this recipient type, the adr00 row whose SiteID is null is expected to win over
			// both the DETaskEmails entry and the row of site 1.
			ServiceFixture.AddTask( 1401, "EmailNotificationsEnabled", 1, "EmailRecepientType", (int)RecipientType.StationIDof9999 );
			ServiceFixture.Sql( "insert into DETaskEmails (TaskID, Email) values (@ID, @Email)", "ID", 1401, "Email", "task@example.org" );
			ServiceFixture.Sql( "insert into adr00 (SiteID, addrtype, addrno, email) values (null, 9, 2, @Shared), (1, 9, 2, @Site)", "Shared", "station@example.org", "Site", "site@example.org" );
			Assert.Equal( "station@example.org", manager.GetTask( 1401 ).Emails );
		}
	}
}
