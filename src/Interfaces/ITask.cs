using System;
using System.Collections;
using System.Data;

namespace DataExchange.Interfaces
{
	/// <summary>
	/// A data exchange task, one row of DETask.
	/// </summary>
	public interface ITask
	{
		/// <summary>
		/// ID of the task.
		/// </summary>
		int TaskID { get; }

		/// <summary>
		/// Name of the task.
		/// </summary>
		string TaskName { get; }

		/// <summary>
		/// TCode of the site the task is working with.
		/// </summary>
		string SiteCode { get; }

		/// <summary>
		/// Database description file
		/// </summary>
		string SchemaFile { get; }

		/// <summary>
		/// Task execution period.
		/// </summary>
		int ElapseTime { get; }

		/// <summary>
		/// Task execution exceptional period.
		/// </summary>
		int ElapseExceptionTime { get; }

		/// <summary>
		/// Last run time of the task.
		/// </summary>
		DateTime LastRun { get; }

		/// <summary>
		/// Task should be executed once or periodical.
		/// </summary>
		int IsRunOnce { get; }

		/// <summary>
		/// Task start time.
		/// </summary>
		DateTime StartTime { get; }

		/// <summary>
		/// Task status code.
		/// </summary>
		TaskStatus StatusID { get; }

		/// <summary>
		/// Comma-delimited source table names.
		/// </summary>
		string EventTable { get; }

		/// <summary>
		/// Comma-delimited key field names.
		/// </summary>
		string EventKeys { get; }

		/// <summary>
		/// Source stored procedure name.
		/// </summary>
		string StoredProc { get; }

		/// <summary>
		/// Last task result.
		/// </summary>
		int LastResult { get; }

		/// <summary>
		/// Source provider code.
		/// 1 - BOS, 2 - HOS, 3 - COS
		/// </summary>
		int SrcProvider { get; }

		/// <summary>
		/// Destination provider code.
		/// 1 - BOS, 2 - HOS, 3 - COS
		/// </summary>
		int DestProvider { get; }

		/// <summary>
		/// Source provider code by reference.
		/// </summary>
		string SrcDataProviderCode { get; }

		/// <summary>
		/// Destination provider code by reference.
		/// </summary>
		string DstDataProviderCode { get; }

		/// <summary>
		/// Source connection name (BOS/HOS/COS).
		/// </summary>
		string SrcConnectionName { get; }

		/// <summary>
		/// Destination connection name (BOS/HOS/COS).
		/// </summary>
		string DestConnectionName { get; }

		/// <summary>
		/// Task code
		/// </summary>
		string TaskCode { get; }

		/// <summary>
		/// 1 - Logically make empty DT_ destination table before task starts processing; otherwise 0
		/// FillDataSetByQuery will remove all previously existing records from DT_ table and insert new ones.
		/// </summary>
		int IsEmptyTblBeforeSaveData { get; }

		/// <summary>
		/// Indicates whether the next run synchronizes all data (1) or only changes (0).
		/// </summary>
		int IsFullSynchroFirstTime { get; }

		/// <summary>
		/// Last full synchronization time
		/// </summary>
		DateTime LastFullSynchroTime { get; }

		/// <summary>
		/// Full synchronization period
		/// </summary>
		int FullSynchroPeriod { get; }

		/// <summary>
		/// Used for creation composite tasks. List of tasks in line delimited with "," which form composition.
		/// </summary>
		string ConfigurationList { get; }

		/// <summary>
		/// AbsoluteSchedulingTime
		/// </summary>
		DateTime AbsoluteSchedulingTime { get; }

		/// <summary>
		/// Last full synchronization status
		/// </summary>
		TaskStatus LastFullSynchroStatus { get; }

		/// <summary>
		/// TaskSpecificData
		/// </summary>
		string TaskSpecificData { get; }

		/// <summary>
		/// Unit of the absolute schedule interval (1 - seconds ... 6 - months).
		/// </summary>
		int ExecuteEveryType { get; }

		/// <summary>
		/// Number of units in the absolute schedule interval.
		/// </summary>
		int ExecuteEveryNumber { get; }

		/// <summary>
		/// Additional useful info.
		/// </summary>
		DataSet AdditionalInfo { get; set; }

		/// <summary>
		/// Returns true if time for task cyclic running has come in corresponding to specified task type and parameters.
		/// </summary>
		bool IsItTimeForRunTask { get; }

		/// <summary>
		/// Gets the next run time of the absolute schedule after the start time.
		/// </summary>
		DateTime GetNextAbsoluteRunTime(DateTime startTime);

		/// <summary>
		/// Returns if the set is periodical
		/// </summary>
		bool IsTaskPeriodical { get; }

		/// <summary>
		/// Refreshes the task object
		/// </summary>
		bool RefreshTask();

		/// <summary>
		/// Changes task status to correspond waited
		/// </summary>
		bool MarkTaskAsWaited();

		/// <summary>
		/// Changes task status to correspond start
		/// </summary>
		bool MarkTaskAsStarted();

		/// <summary>
		/// Changes task status to correspond stop
		/// </summary>
		bool MarkTaskAsCompleted( object result );

		/// <summary>
		/// Sets task SpecificData field by passed dictionary.
		/// </summary>
		bool SetSpecificData( IDictionary data );

		/// <summary>
		/// Sets task SpecificData field by passed string, stored as given.
		/// </summary>
		bool SetSpecificData( object data );

		/// <summary>
		/// Indicates if email notifications are enabled for the task.
		/// </summary>
		int EmailNotificationEnabled { get; }

		/// <summary>
		/// Indicates if monitoring is enabled for the task.
		/// </summary>
		int MonitoringEnabled { get; }

		/// <summary>
		/// Type of the email recipients for the task.
		/// </summary>
		RecipientType EmailRecipientType { get; }

		/// <summary>
		/// List of emails.
		/// </summary>
		string Emails { get; }
	}
}
