/*
 * Wraps one row of the DETask table and exposes its columns as read-only properties; each one is
 * read under the syncObjRow lock and turns a null column into a default value. Scheduling
 * properties combine these values to decide whether a task is due. A task can run on a relative
 * period, run once, or follow an absolute schedule anchored at AbsoluteSchedulingTime. Every
 * status change follows the same order: re-read the row with RefreshTask, edit columns in memory,
 * then write chosen columns back through a parameterized UPDATE in SaveTask. Database failures are
 * logged and reported as false; only the task-ID constructor throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using DataExchange.Types;
using DataExchange.Interfaces;

namespace DataExchange.Tasks
{
	/// <summary>
	/// Task base class.
	/// </summary>
	class Task : DataExchangeServiceProvider, ITask
	{
		/// <summary>
		/// ID of the task.
		/// </summary>
		public int TaskID
		{
			// All column getters follow this pattern: copy the value under syncObjRow so that a
			// concurrent RefreshTask cannot swap taskRow mid-read, and map DBNull to a default,
			// here -1.
			get
			{
				int id;
				lock ( syncObjRow )
					id = taskRow.IsNull("ID") ? -1 : (int)taskRow["ID"];
				return id;
			}
		}

		/// <summary>
		/// Name of the task.
		/// </summary>
		public string TaskName
		{
			// A null TaskName comes back as an empty string, never null, so callers can format it
			// directly.
			get
			{
				string name;
				lock ( syncObjRow )
					name = taskRow.IsNull("TaskName") ? string.Empty : (string)taskRow["TaskName"];
				return name;
			}
		}

		/// <summary>
		/// TCode of the site the task is working with.
		/// </summary>
		public string SiteCode
		{
			get
			{
				string Code;
				lock ( syncObjRow )
					Code = taskRow.IsNull("SiteCode") ? string.Empty : (string)taskRow["SiteCode"];
				return Code;
			}
		}

		/// <summary>
		/// Database description file
		/// </summary>
		public string SchemaFile
		{
			get
			{
				string tmpSchemaFile;
				lock ( syncObjRow )
					tmpSchemaFile = taskRow.IsNull("SchemaFile") ? string.Empty : (string)taskRow["SchemaFile"];
				return tmpSchemaFile;
			}
		}
		
		/// <summary>
		/// Task execution period.
		/// </summary>
		public int ElapseTime
		{
			// Period is in seconds, because IsItTimeForRunTask compares it with TotalSeconds; a
			// null column gives 0.
			get
			{
				int period;
				lock ( syncObjRow )
					period = taskRow.IsNull("Period") ? 0 : (int)taskRow["Period"];
				return period;
			}
		}
		
		/// <summary>
		/// Task execution exceptional period.
		/// </summary>
		public int ElapseExceptionTime
		{
			// Used instead of ElapseTime when the status is Error, so a failed task can be retried
			// on its own schedule.
			get
			{
				int period;
				lock ( syncObjRow )
					period = taskRow.IsNull("ExceptionPeriod") ? 0 : (int)taskRow["ExceptionPeriod"];
				return period;
			}
		}
		
		/// <summary>
		/// Last run time of the task.
		/// </summary>
		public DateTime LastRun
		{
			// A null LastRun becomes DateTime.MinValue, so a task that never ran counts as long
			// overdue in IsItTimeForRunTask.
			get
			{
				DateTime lastRun;
				lock ( syncObjRow )
					lastRun = taskRow.IsNull("LastRun") ? DateTime.MinValue : (DateTime)taskRow["LastRun"];
				return lastRun;
			}
		}

		/// <summary>
		/// Task should be executed once or periodical.
		/// </summary>
		public int IsRunOnce
		{
			// Values tested elsewhere in this class: 0 is periodic, 1 is run once, 2 is absolute
			// scheduling; null reads as 0.
			get
			{
				int isOnce;
				lock ( syncObjRow )
					isOnce = taskRow.IsNull("IsRunOnce") ? 0 : (int)taskRow["IsRunOnce"];
				return isOnce;
			}
		}
		
		/// <summary>
		/// Task start time.
		/// </summary>
		public DateTime StartTime
		{
			get
			{
				DateTime startTime;
				lock ( syncObjRow )
					startTime = taskRow.IsNull("StartTime") ? DateTime.MinValue : (DateTime)taskRow["StartTime"];
				return startTime;
			}
		}

		/// <summary>
		/// Task status code.
		/// </summary>
		public TaskStatus StatusID
		{
			// A null status reads as Waited, and the scheduling checks treat Waited as not
			// runnable.
			get
			{
				TaskStatus statusID;
				lock ( syncObjRow )
					statusID = taskRow.IsNull("TaskStatusID") ? TaskStatus.Waited : (TaskStatus)taskRow["TaskStatusID"];
				return statusID;
			}
		}
		
		/// <summary>
		/// Comma-delimited source table names.
		/// </summary>
		public string EventTable
		{
			get
			{
				string eventTable;
				lock ( syncObjRow )
					eventTable = taskRow.IsNull("EventTable") ? string.Empty : (string)taskRow["EventTable"];
				return eventTable;
			}
		}
		
		/// <summary>
		/// Comma-delimited key field names.
		/// </summary>
		public string EventKeys
		{
			get
			{
				string eventKeys;
				lock ( syncObjRow )
					eventKeys = taskRow.IsNull("EventKeys") ? string.Empty : (string)taskRow["EventKeys"];
				return eventKeys;
			}
		}
		
		/// <summary>
		/// Source stored procedure name.
		/// </summary>
		public string StoredProc
		{
			get
			{
				string storedProc;
				lock ( syncObjRow )
					storedProc = taskRow.IsNull("StoredProc") ? string.Empty : (string)taskRow["StoredProc"];
				return storedProc;
			}
		}
		
		/// <summary>
		/// Last task result.
		/// </summary>
		public int LastResult
		{
			get
			{
				int lastResult;
				lock ( syncObjRow )
					lastResult = taskRow.IsNull("LastResult") ? 0 : (int)taskRow["LastResult"];
				return lastResult;
			}
		}
		
		/// <summary>
		/// Source provider code.
		/// 1 - BOS, 2 - HOS, 3 - COS
		/// </summary>
		public int SrcProvider
		{
			// Cast to DataProviderType by ConnectionNameFromProvider when resolving
			// SrcConnectionName.
			get
			{
				int srcProvider;
				lock ( syncObjRow )
					srcProvider = taskRow.IsNull("SourceProvider") ? 0 : (int)taskRow["SourceProvider"];
				return srcProvider;
			}
		}
		
		/// <summary>
		/// Destination provider code.
		/// 1 - BOS, 2 - HOS, 3 - COS
		/// </summary>
		public int DestProvider
		{
			get
			{
				int destProvider;
				lock ( syncObjRow )
					destProvider = taskRow.IsNull("DestProvider") ? 0 : (int)taskRow["DestProvider"];
				return destProvider;
			}
		}

		/// <summary>
		/// Source provider code by reference.
		/// </summary>
		public string SrcDataProviderCode
		{
			// Whitespace is trimmed, so padding in fixed-width character columns does not reach
			// callers.
			get
			{
				string code;
				lock ( syncObjRow )
					code = taskRow.IsNull("SrcDataProviderCode") ? string.Empty : ((string)taskRow["SrcDataProviderCode"]).Trim();
				return code;
			}
		}

		/// <summary>
		/// Destination provider code by reference.
		/// </summary>
		public string DstDataProviderCode
		{
			get
			{
				string code;
				lock ( syncObjRow )
					code = taskRow.IsNull("DstDataProviderCode") ? string.Empty : ((string)taskRow["DstDataProviderCode"]).Trim();
				return code;
			}

		}

		/// <summary>
		/// Source connection name (BOS/HOS/COS).
		/// </summary>
		public string SrcConnectionName
		{
			// A provider code from 1 to 4 maps to a fixed connection name; any other code,
			// including External (0), falls back to the row's SourceConnectionName column.
			get
			{
				string connName = this.ConnectionNameFromProvider(SrcProvider);
				if (connName == null)
					connName = SourceConnectionName;
				return connName;
			}
		}

		/// <summary>
		/// Destination connection name (BOS/HOS/COS).
		/// </summary>
		public string DestConnectionName
		{
			// Same resolution as SrcConnectionName, but it falls back to the DestConnectionName
			// column.
			get
			{
				string connName = this.ConnectionNameFromProvider(DestProvider);
				if (connName == null)
					connName = TargetConnectionName;
				return connName;
			}
		}

		/// <summary>
		/// Task code
		/// </summary>
		public string TaskCode
		{
			get
			{
				string taskCode;
				lock ( syncObjRow )
					taskCode = taskRow.IsNull("TaskCode") ? string.Empty : (string)taskRow["TaskCode"];
				return taskCode;
			}
		}

		/// <summary>
		/// 1 - Logically make empty DT_ destination table before task starts processing; otherwise 0
		/// FillDataSetByQuery will remove all previously existing records from DT_ table and insert new ones.
		/// </summary>
		public int IsEmptyTblBeforeSaveData
		{
			// Uses the "this." qualifier where other getters do not; the lock and the null-to-0
			// rule are the same.
			get
			{
				int isEmptyDTTables;
				lock ( this.syncObjRow )
					isEmptyDTTables = this.taskRow.IsNull("CleanBeforeFill") ? 0 : (int)this.taskRow["CleanBeforeFill"];
				return isEmptyDTTables;
			}
		}
		
		/// <summary>
		/// Returns 1 when the next run should be a full synchronization. The getter calls other
		/// locked properties while holding syncObjRow, which is allowed because C# lock is
		/// re-entrant on the same thread.
		/// </summary>
		public int IsFullSynchroFirstTime
		{
			get
			{
				int returnVar;
				lock ( syncObjRow )
				{
					// First case: a periodic task in P_InProcess under initialization mode 1 is
					// always treated as full synchronization.
					returnVar = 0;

					// If TaskStatus is "P_InProcess" and TaskInitializationMode works in Mode 1
					if( IsRunOnce != 1 && StatusID == TaskStatus.P_InProcess && taskInitializationMode == 1 ) 
						returnVar = 1;
					else
					{
						// Select corresponding DETask.FullSynchroFirstTime
						returnVar = taskRow.IsNull("FullSynchroFirstTime") ? 0 : (int)taskRow["FullSynchroFirstTime"];
						// If the stored flag is not 1, full synchronization is due only when the
						// task is not running, a period is set, and the period has elapsed by
						// LastRun. For example, with a period of 3600, LastFullSynchroTime 08:00
						// and LastRun 09:30, 09:00 is at or before 09:30, so the result is 1. With
						// LastRun 08:30 the result is 0.
						if( returnVar != 1 && ( StatusID == TaskStatus.Process || StatusID == TaskStatus.P_InProcess || FullSynchroPeriod == 0 || ! (LastFullSynchroTime.AddSeconds(FullSynchroPeriod) <= LastRun) ) )
							returnVar = 0;
						else
							returnVar = 1;
					}
				}
				return returnVar;
			}
		}

		/// <summary>
		/// Last full synchronization time
		/// </summary>
		public DateTime LastFullSynchroTime
		{
			get
			{
				DateTime lastFullSynchroTime;
				lock ( syncObjRow )
					lastFullSynchroTime = taskRow.IsNull("LastFullSynchroTime") ? DateTime.MinValue : (DateTime)taskRow["LastFullSynchroTime"];
				return lastFullSynchroTime;
			}
		}

		/// <summary>
		/// Full synchronization period
		/// </summary>
		public int FullSynchroPeriod
		{
			get
			{
				int fullSynchroPeriod;
				lock ( syncObjRow )
					fullSynchroPeriod = taskRow.IsNull("FullSynchroPeriod") ? 0 : (int)taskRow["FullSynchroPeriod"];
				return fullSynchroPeriod;
			}
		}

		/// <summary>
		/// Used for creation composite tasks. List of tasks in line delimited with "," which form composition.
		/// </summary>
		public string ConfigurationList
		{
			get
			{
				// Checks that the column exists first, so rows loaded from a table without
				// ConfigurationList give an empty string instead of throwing.
				string configurationList;
				lock ( syncObjRow )
					configurationList = taskRow.Table.Columns.Contains("ConfigurationList") && !taskRow.IsNull("ConfigurationList") ? taskRow["ConfigurationList"].ToString() : string.Empty;
				return configurationList;
			}
		}
		
		/// <summary>
		/// AbsoluteSchedulingTime
		/// </summary>
		public DateTime AbsoluteSchedulingTime
		{
			// Anchor of the absolute schedule; run slots fall at this time plus whole multiples of
			// GetNextRunInterval.
			get
			{
				DateTime absoluteSchedulingTime;
				lock ( syncObjRow )
					absoluteSchedulingTime = taskRow.IsNull("AbsoluteSchedulingTime") ? DateTime.MinValue : (DateTime)taskRow["AbsoluteSchedulingTime"];
				return absoluteSchedulingTime;
			}
		}
		
		/// <summary>
		/// Last full synchronization status
		/// </summary>
		public TaskStatus LastFullSynchroStatus
		{
			// A null status reads as None, unlike StatusID, which falls back to Waited.
			get
			{
				TaskStatus lastFullSynchroStatus;
				lock ( syncObjRow )
					lastFullSynchroStatus = taskRow.IsNull("LastFullSynchroStatusID") ? TaskStatus.None : (TaskStatus)taskRow["LastFullSynchroStatusID"];
				return lastFullSynchroStatus;
			}
		}

		/// <summary>
		/// TaskSpecificData
		/// </summary>
		public string TaskSpecificData
		{
			get
			{
				string specificData;
				lock ( syncObjRow )
					specificData = taskRow.IsNull("TaskSpecificData") ? string.Empty : (string)taskRow["TaskSpecificData"];
				return specificData;
			}
		}

		/// <summary>
		/// Unit code for the absolute-schedule interval, matched against the ExecuteEveryType
		/// constants from 1 (seconds) to 6 (months).
		/// </summary>
		public int ExecuteEveryType
		{
			get
			{
				int executeEveryType;
				lock( this.syncObjRow )
					executeEveryType = taskRow.IsNull("ExecuteEveryType") ? 0 : (int)taskRow["ExecuteEveryType"];
				return executeEveryType;
			}
		}

		/// <summary>
		/// Count of ExecuteEveryType units in one interval; 0 when null, which makes the interval
		/// 0.
		/// </summary>
		public int ExecuteEveryNumber
		{
			get
			{
				int executeEveryNumber;
				lock( this.syncObjRow )
					executeEveryNumber = taskRow.IsNull("ExecuteEveryNumber") ? 0 : (int)taskRow["ExecuteEveryNumber"];
				return executeEveryNumber;
			}
		}

		/// <summary>
		/// Additional useful info.
		/// </summary>
		public virtual DataSet AdditionalInfo
		{
			// Plain field access with no lock, unlike the row-backed properties.
			get
			{
				return additionalInfo;
			}
			set
			{
				additionalInfo = value;
			}
		}

		/// <summary>
		/// Returns true if time for task cyclic running has come in corresponding to specified task type and parameters.
		/// </summary>
		public bool IsItTimeForRunTask
		{
			get 
			{
				// The current time is taken once, so all three conditions test the same instant;
				// all times are UTC, matching what the Mark methods write.
				DateTime curTime = DateTime.UtcNow;
				bool result;
				// Three cases make a task due. First, a periodic task that is not Waited and whose
				// LastRun is either in the future or older than its period; for example, with
				// ElapseTime 60 and LastRun 90 seconds ago, 90 > 60 is due. Second, a run-once
				// task in P_InProcess whose LastRun is in the past. Third, an absolute-scheduled
				// task whose anchor has passed and whose latest slot (next slot minus one
				// interval) is later than LastRun, meaning a slot has been missed since the last
				// run.
				lock ( syncObjRow )
                    result = (IsRunOnce == 0 && StatusID != TaskStatus.Waited && (curTime.Subtract(LastRun).TotalSeconds < 0 || curTime.Subtract(LastRun).TotalSeconds > (StatusID == TaskStatus.Error ? ElapseExceptionTime : ElapseTime))) ||
                            (StatusID == TaskStatus.P_InProcess && IsRunOnce == 1 && (curTime - LastRun).TotalSeconds > 0) ||
                            (IsRunOnce == 2 && StatusID != TaskStatus.Waited && AbsoluteSchedulingTime < curTime && GetNextAbsoluteRunTime(curTime).AddMilliseconds( -1 * GetNextRunInterval()) > LastRun);
				return result;
			}
		}

		/// <summary>
		/// Returns the first slot strictly after startTime, or the anchor itself when startTime is
		/// before the anchor.
		/// </summary>
		public DateTime GetNextAbsoluteRunTime(DateTime startTime)
		{
			DateTime nextRun = startTime;
			// Before the anchor there are no earlier slots, so the anchor is the next run.
			if (startTime < AbsoluteSchedulingTime)
			{
				nextRun = AbsoluteSchedulingTime;
			}
			else
			{
				// The interval is in milliseconds, which matches TotalMilliseconds below.
				double interval = this.GetNextRunInterval();
				double diff = (startTime - AbsoluteSchedulingTime).TotalMilliseconds;
				// Counts the whole intervals already elapsed, truncated toward zero, and adds one.
				// For example, with an anchor of 10:00, an interval of 15 minutes (900000 ms) and
				// a start of 10:40, 2400000 / 900000 = 2.67 gives 2, plus 1 is 3, so the result is
				// 10:45. A start exactly on 10:30 also gives 10:45.
				nextRun = AbsoluteSchedulingTime.AddMilliseconds(((Int64) (diff/(interval)) + 1) * (interval));
			}
			return nextRun;
		}

		/// <summary>
		/// Converts ExecuteEveryType and ExecuteEveryNumber into milliseconds; for example, type 3
		/// with number 2 gives 2 * 3600 * 1000 = 7200000.
		/// </summary>
		private double GetNextRunInterval()
		{			
			double interval = 0;
			// Types outside 1 to 6 match no case and leave the interval at 0.
			switch (ExecuteEveryType)
			{
				case ExecuteEveryTypeSeconds:
					interval = (double)ExecuteEveryNumber * 1000;
					break;
				case ExecuteEveryTypeMinutes:
					interval = (double)ExecuteEveryNumber * 60 * 1000;
					break;
				case ExecuteEveryTypeHours:
					interval = (double)ExecuteEveryNumber * 60 * 60 * 1000;
					break;
				case ExecuteEveryTypeDays:
					interval = (double)ExecuteEveryNumber * 24 * 60 * 60 * 1000;
					break;
				case ExecuteEveryTypeWeeks:
					interval = (double)ExecuteEveryNumber * 7 * 24 * 60 * 60 * 1000;
					break;
				// A month is counted as a flat 30 days, so month slots drift from calendar months.
				case ExecuteEveryTypeMonths:
					interval = (double)ExecuteEveryNumber * 30 * 24 * 60 * 60 * 1000;
					break;
			}
			return interval;
		}

		/// <summary>
		/// Returns if the set is periodical
		/// </summary>
		public bool IsTaskPeriodical
		{
			get 
			{
				bool result;
				// The first two conditions of IsItTimeForRunTask without the timing test;
				// absolute-scheduled tasks (IsRunOnce 2) are not counted here.
				lock ( syncObjRow )
                    result = (IsRunOnce == 0 && StatusID != TaskStatus.Waited) || (StatusID == TaskStatus.P_InProcess && IsRunOnce == 1);
				return result;
			}
		}

		/// <summary>
		/// Refreshes the task object
		/// </summary>
		public bool RefreshTask()
		{
			// Reloads by the current row's ID; if the task is now Blocked or missing, this returns
			// false and keeps the old row.
			return RefreshTask(TaskID);
		}

		/// <summary>
		/// Changes task status to correspond waited
		/// </summary>
		public bool MarkTaskAsWaited()
		{
			// Returns the refresh result when nothing needs saving, so true does not always mean a
			// write took place.
			bool retVal;
			lock ( syncObjRow )
			{
				// Refreshing first edits the latest database row, so columns changed elsewhere are
				// not overwritten with stale values.
				retVal = RefreshTask();
				if( retVal )
				{
					// A P_InProcess task keeps its status unless initialization mode is 0.
					if( ! ( StatusID == TaskStatus.P_InProcess && taskInitializationMode != 0 ) )
					{
						taskRow["TaskStatusID"] = (int)TaskStatus.Waited;
						retVal = SaveTask();
					}
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// Changes task status to correspond start
		/// </summary>
		public bool MarkTaskAsStarted()
		{
			// Same guard as MarkTaskAsWaited, but StartTime is written and saved in every case.
			bool retVal;
			lock ( syncObjRow )
			{
				retVal = RefreshTask();
				if( retVal )
				{
					if( ! ( StatusID == TaskStatus.P_InProcess && taskInitializationMode != 0 ) )
						taskRow["TaskStatusID"] = (int)TaskStatus.Process;
					// Stored in UTC, matching the DateTime.UtcNow comparisons in the scheduling
					// checks.
					taskRow["StartTime"] = DateTime.UtcNow;
					retVal = SaveTask();
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// Changes task status to correspond stop
		/// </summary>
		public bool MarkTaskAsCompleted( object result )
		{
			// Success is either a true bool, or a description with non-null Properties whose
			// TransportingJobExceptionParam entry is absent or null; any other result type counts
			// as failure.
			bool successFlag = ( result is bool && (bool)result ) ||
							( result is IDataDescription && ((IDataDescription)result).Properties != null && ( !((IDataDescription)result).Properties.Contains("TransportingJobExceptionParam") || ((IDataDescription)result).Properties["TransportingJobExceptionParam"] == null ) );
			// Evaluated before the lock and before the refresh, so for a bool result it uses
			// IsFullSynchroFirstTime from the row as it was before the reload.
			bool fullSynchroPackageFlag = ( result is bool && IsFullSynchroFirstTime == 1 ) || ( result is IDataDescription && DataDescription.IsFullSynchroPackage((IDataDescription)result) );
			bool retVal;

			lock ( syncObjRow )
			{
				retVal = RefreshTask();
				if( retVal )
				{
					TaskStatus status = successFlag ? TaskStatus.Completed : TaskStatus.Error;
					// A failed task in P_InProcess under a nonzero initialization mode keeps
					// P_InProcess instead of becoming Error; a success always writes Completed.
					if( ! ( StatusID == TaskStatus.P_InProcess && taskInitializationMode != 0 && !successFlag ) )
						taskRow["TaskStatusID"] = (int)status;
					// The full-synchronization time and outcome are recorded only for full
					// packages, so IsFullSynchroFirstTime measures its period from the last full
					// run, not from any run.
					if( fullSynchroPackageFlag )
					{
						taskRow["LastFullSynchroTime"] = DateTime.UtcNow;
						taskRow["LastFullSynchroStatusID"] = (int)status;
					}
					// LastRun moves forward whether the run succeeded or failed, which restarts
					// the period used in IsItTimeForRunTask.
					taskRow["LastRun"] = DateTime.UtcNow;
					retVal = SaveTask();
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// Sets task SpecificData field by passed dictionary.
		/// </summary>
		/// <param name="data"></param>
		/// <returns>true if SpecificData has been succesfully saved, otherwise - false</returns>
		public bool SetSpecificData( IDictionary data )
		{
			// Merges the given keys into the existing TaskSpecificData parameters rather than
			// replacing the whole field.
			return SetSpecificDataInternal( data );
		}

		/// <summary>
		/// Internal version of SetSpecificData.
		/// </summary>
		/// <param name="data"></param>
		/// <returns>true if SpecificData has been succesfully saved, otherwise - false</returns>
		protected internal bool SetSpecificDataInternal( IDictionary data )
		{
			// Null or empty input returns true without refreshing or touching the database.
			if( data == null || data.Count <= 0 )
				return true;

			bool retVal;
			lock ( syncObjRow )
			{
				retVal = RefreshTask();
				if( retVal )
				{
					// Parses the stored field after the refresh, so the merge starts from the
					// latest saved parameters.
					Dictionary<string,string> originalParams = SettingsParser.GetParametersFromString( TaskSpecificData );
					bool isParamsDataChanged = false;

					// Keys are compared by their ToString() value. A null value deletes an
					// existing key, a non-null value adds or replaces one, and a null value for a
					// key that is absent is ignored.
					foreach ( object key in data.Keys )
					{
						if( originalParams.ContainsKey( key.ToString() ) )
						{
							if( data[ key ] == null )
							{
								originalParams.Remove( key.ToString() );
								isParamsDataChanged = true;
							}
							else
							{
								string val = data[ key ].ToString();
								if( ! val.Equals( originalParams[ key.ToString() ] ) )
								{
									originalParams[ key.ToString() ] = val;
									isParamsDataChanged = true;
								}
							}
						}
						else if ( data[ key ] != null )
						{
							originalParams.Add( key.ToString(), data[ key ].ToString() );
							isParamsDataChanged = true;
						}
					}
				
					// DBNull is the value stored when the serializer returns null.
					object newData = DBNull.Value;
					if( isParamsDataChanged )
					{
						string str = SettingsParser.GetParamsStringFromDictionary( originalParams );
						if( str != null )
							newData = str;
						// newData has static type object, so this calls the object overload, which
						// writes only the TaskSpecificData column; a failed save is logged as a
						// warning and returned as false.
						if( ! ( retVal = SetSpecificDataInternal( newData ) ) )
							DataExchangeService.DataExchangeLogger.LogWarning(this, string.Format("Could not save specific data [{0}] for task [{1}]", newData, TaskID), TaskID.ToString());
					}
				}
			}
			return retVal;
		}

		/// <summary>
		/// Sets task SpecificData field by passed string. (CQ:26430; BA:3.4)
		/// The format of string is as follows:
		/// 	Parameter1=Value1 Parameter2=Value2 ...
		///		Parameters are separated with spaces.
		///		Parameters should contain only letters (a-z, A-Z) and digits (0-9).
		///		If value for parameter should be enclosed with double-quots then whole parameter 
		///		should be enclosed with sigle quots
		///  Examples: "p1=v2 p31=Value3"
		///            "p1=100pp2=pp100"
		///            "p2= 'p1=100;p2=\"pp100\"'"
		/// </summary>
		/// <param name="data"></param>
		/// <returns>true if SpecificData has been succesfully saved, otherwise - false</returns>
		public bool SetSpecificData( object data )
		{
			// Refreshes before writing so the save uses a current row; if the refresh fails,
			// nothing is written.
			bool retVal;
			lock ( syncObjRow )
			{
				retVal = RefreshTask();
				if( retVal )
					retVal = SetSpecificDataInternal( data );
			}
			return retVal;
		}

		/// <summary>
		/// Internal version of SetSpecificData.
		/// </summary>
		/// <param name="data"></param>
		/// <returns>true if SpecificData has been succesfully saved, otherwise - false</returns>
		protected internal bool SetSpecificDataInternal( object data )
		{
			// Null and DBNull both clear the column; any other value is stored as its ToString()
			// text.
			object newData = DBNull.Value;
			if( data != null && data != DBNull.Value )
				newData = data.ToString();

			bool retVal;
			lock ( syncObjRow )
			{
				// Does not refresh by itself; callers in this class refresh first while holding
				// the same lock.
				taskRow["TaskSpecificData"] = newData;
					retVal = SaveTask( "TaskSpecificData" );
			}
			return retVal;
		}

		/// <summary>
		/// Indicates if email notifications are enabled for the task.
		/// </summary>
		public int EmailNotificationEnabled
		{
			// Returns 0 when the column is missing or null; otherwise the value is parsed from its
			// text form.
			get
			{
				int res = 0;
				lock ( syncObjRow )
					if( taskRow.Table.Columns.Contains("EmailNotificationsEnabled") && !taskRow.IsNull("EmailNotificationsEnabled") )
					{
						res = Convert.ToInt32(taskRow["EmailNotificationsEnabled"].ToString());
					}
				return res;
			}
		}

		/// <summary>
		/// Indicates if monitoring is enabled for the task.
		/// </summary>
		public int MonitoringEnabled
		{
			get
			{
				int res = 0;
				lock (syncObjRow)
					if (taskRow.Table.Columns.Contains("MonitoringEnabled") && !taskRow.IsNull("MonitoringEnabled"))
					{
						res = Convert.ToInt32(taskRow["MonitoringEnabled"].ToString());
					}
				return res;
			}
		}

		/// <summary>
		/// Type of the email recipients for the task.
		/// </summary>
		public DataExchange.Interfaces.RecipientType EmailRecipientType
		{
			get
			{
				// Defaults to StationIDof9999 when the column is missing or null, which makes
				// Emails use the fixed adr00 query.
				DataExchange.Interfaces.RecipientType res = RecipientType.StationIDof9999;
				lock ( syncObjRow )
					if( taskRow.Table.Columns.Contains("EmailRecepientType") && !taskRow.IsNull("EmailRecepientType") )
					{
						res = (RecipientType)Convert.ToInt32(taskRow["EmailRecepientType"].ToString());
					}
				return res;
			}
		}


		/// <summary>
		/// List of emails.
		/// </summary>
		public string Emails
		{
			get
			{
				// This setting only acts as a gate here: a value of 0 or less disables the lookup.
				int maxEmails = SettingsParser.GetAppSetting( "DEEmailErrorCount", 0 );

                string res = string.Empty;

                // Returns an empty string when notifications are off, when the service is
                // unavailable, when no rows match, or when the query throws.
                if (EmailNotificationEnabled == 1 && maxEmails > 0)
                {
                    IDataExchangeService dataExchangeService = DataExchangeService;
                    if (null != dataExchangeService)
                    {

                        try
                        {
                            // Opens a separate query on the service's default connection and does
                            // not reuse taskRow.
                            using (SqlConnection connection = dataExchangeService.ExternalService.GetSqlConnectionByName(null))
                            {
                                using (SqlCommand command = new SqlCommand())
                                {
                                    command.Connection = connection;


                                    command.CommandTimeout = SettingsParser.GetAppSetting("DESQLCommandTimeout", 600);

                                    string emailFilter = "Email from DETaskEmails where TaskID = {0} ";

                                    // For the StationIDof9999 type, the query text has no {0}
                                    // placeholder, so TaskID does not affect which addresses are
                                    // returned.
                                    if (this.EmailRecipientType == RecipientType.StationIDof9999)
                                    {
                                        emailFilter = "email as Email from adr00 where SiteID is null and addrtype = 9 and addrno = 2";
                                    }

                                    // TaskID is an int formatted into the text, not a SQL
                                    // parameter.
                                    string script = DataExchangeService.PrepareSqlScript(String.Format("select " + emailFilter, TaskID), null);

                                    command.CommandType = CommandType.Text;
                                    command.CommandText = script;

                                    DataSet emailSet = new DataSet();
                                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                                    adapter.Fill(emailSet);


                                    // Joins the trimmed Email values with commas; for example,
                                    // rows "A " and "B" give "A,B".
                                    if (emailSet.Tables.Count > 0 && emailSet.Tables[0].Rows.Count > 0)
                                    {
                                        lock (syncObjRow)
                                            for (int i = 0; i < emailSet.Tables[0].Rows.Count; i++)
                                            {
                                                if (i == 0)
                                                {
                                                    res = emailSet.Tables[0].Rows[i]["Email"].ToString().Trim();
                                                }
                                                else
                                                {
                                                    res = res + "," + emailSet.Tables[0].Rows[i]["Email"].ToString().Trim();
                                                }
                                            }
                                    }
                                }
                            }

                        }
                        catch (Exception exc)
                        {
                            // Errors are logged against the task ID and the empty or partial
                            // result is returned instead of throwing.
                            dataExchangeService.DataExchangeLogger.LogException(this, exc, TaskID.ToString());
                        }
                    }
                }
                return res;
			}
		}
		
		/// <summary>
		/// Saves the task
		/// </summary>
		/// <returns></returns>
		protected bool SaveTask()
		{
			// Writes the status and timing columns listed in UpdatableFields; TaskSpecificData is
			// saved only through its own call.
			return SaveTask( UpdatableFields );
		}

		/// <summary>
		/// Saves the task
		/// </summary>
		/// <returns></returns>
		protected bool SaveTask( params string[] fieldsToSave )
		{
			// Returns true only after the UPDATE runs without an exception; silent mode or a
			// missing service returns false with no write.
			bool retVal = false;

			lock ( syncObjRow )
			{
				IDataExchangeService dataExchangeService = DataExchangeService;
				// Silent mode skips all writes, while RefreshTask still reads.
				if( null != dataExchangeService && ! dataExchangeService.IsSilentMode )
				{
					try
					{
						using (SqlConnection connection = dataExchangeService.ExternalService.GetSqlConnectionByName(null))
                        {
                            using (SqlCommand command = new SqlCommand())
                            {
                                command.Connection = connection;
                                command.CommandTimeout = SettingsParser.GetAppSetting("DESQLCommandTimeout", 600);
                                string IdFieldName = "ID";
                                string commandFormat = " update DETask set {0} where {1}=@{1} ";
                                string updateParams = string.Empty;
                                // Each field becomes "name=@name" with a parameter taken from
                                // taskRow. For example, "TaskStatusID" and "LastRun" produce
                                // "update DETask set TaskStatusID=@TaskStatusID, LastRun=@LastRun
                                // where ID=@ID". Every name must be a column of taskRow, or the
                                // indexer throws and the save is logged as failed.
                                foreach (string fldName in fieldsToSave)
                                {
                                    if (updateParams.Length > 0)
                                        updateParams += ", ";
                                    updateParams += string.Format("{0}=@{0}", fldName);
                                    SqlParameter prm1 = new SqlParameter(fldName, taskRow[fldName]);
                                    command.Parameters.Add(prm1);
                                }
                                // The WHERE key comes from the in-memory row, so a task built from
                                // a row without an ID cannot be matched.
                                SqlParameter prm = new SqlParameter(IdFieldName, taskRow[IdFieldName]);
                                command.Parameters.Add(prm);
                                command.CommandType = CommandType.Text;
                                command.CommandText = dataExchangeService.PrepareSqlScript(string.Format(commandFormat, updateParams, IdFieldName), null);
                                // The number of affected rows is not checked, so an UPDATE that
                                // matches no row still returns true.
                                command.ExecuteNonQuery();
                                retVal = true;
                            }
                        }
					}
					catch( Exception error )
					{
						string message = "Cannot save task to database!";
						dataExchangeService.DataExchangeLogger.LogError(this, message, TaskID.ToString());
						dataExchangeService.DataExchangeLogger.LogException(this, error, TaskID.ToString());
					}
				}		
			}

			return retVal;
		}

		/// <summary>
		/// Gets task.
		/// </summary>
		/// <param name="taskID"></param>
		/// <returns></returns>
		protected bool RefreshTask(int taskID)
		{
			// Returns false and leaves taskRow unchanged when the service is missing, when the
			// query fails, or when no row is returned.
			bool retVal = false;

			IDataExchangeService dataExchangeService = DataExchangeService;
			if( null != dataExchangeService )
			{
				try
				{
					using (SqlConnection connection = dataExchangeService.ExternalService.GetSqlConnectionByName(null))
                    {
                        using (SqlCommand command = new SqlCommand())
                        {
                            command.Connection = connection;
                            command.CommandTimeout = SettingsParser.GetAppSetting("DESQLCommandTimeout", 600);

                            string IdFieldName = "ID";
                            // Only rows with Blocked=0 are loaded, so a blocked task cannot be
                            // refreshed and the Mark methods return false for it.
                            string commandFormat = " select dt.* from DETask dt where dt.Blocked=0 and dt.{0}=@{0} ";
                            SqlParameter prm = new SqlParameter(IdFieldName, taskID);
                            command.Parameters.Add(prm);
                            command.CommandType = CommandType.Text;
                            command.CommandText = dataExchangeService.PrepareSqlScript(string.Format(commandFormat, IdFieldName), null);
                            DataSet tasksSet = new DataSet();
                            SqlDataAdapter adapter = new SqlDataAdapter(command);
                            adapter.Fill(tasksSet);
                            // Only the first row is taken; ID is expected to identify one task.
                            if (null != tasksSet && tasksSet.Tables.Count > 0 && tasksSet.Tables[0].Rows.Count > 0)
                            {
                                // Replaces the whole row with one from a new DataSet, so unsaved
                                // edits on the previous row are discarded.
                                lock (syncObjRow)
                                    taskRow = tasksSet.Tables[0].Rows[0];
                                retVal = true;
                            }
                        }
                    }
				}
				catch( Exception error )
				{
                    string message = "Cannot refresh task!";
                    dataExchangeService.DataExchangeLogger.LogError(this, message, taskID.ToString());
                    dataExchangeService.DataExchangeLogger.LogException(this, error, taskID.ToString());				
				}
			}

			return retVal;
		}

		/// <summary>
		/// Names of updatable columns in DataExchange.DETask table;
		/// </summary>
		protected string[] UpdatableFields
		{
			get
			{
				// A new array is built on each call, so callers cannot change the default field
				// list.
				return new string[] { "TaskStatusID", "LastRun", "StartTime", "LastFullSynchroTime", "LastFullSynchroStatusID" };
			}
		}
		
		/// <summary>
		/// Used for creation tasks with external source provider. Specify connection name from ConnectionString section from config file.
		/// </summary>
		protected string SourceConnectionName
		{
			get
			{
				string connectionName;
				lock ( syncObjRow )
					connectionName = taskRow.IsNull("SourceConnectionName") ? string.Empty : (string)taskRow["SourceConnectionName"];
				return connectionName;
			}
		}
		
		/// <summary>
		/// Used for creation tasks with external destination provider. Specify connection name from ConnectionString section from config file.
		/// </summary>
		protected string TargetConnectionName
		{
			get
			{
				string connectionName;
				lock ( syncObjRow )
					connectionName = taskRow.IsNull("DestConnectionName") ? string.Empty : (string)taskRow["DestConnectionName"];
				return connectionName;
			}
		}
		
		/// <summary>
		/// For dirrent provider type return the corresponding connection name.
		/// </summary>
		protected string ConnectionNameFromProvider( int provider )
		{
            // Null means that no fixed connection applies; the connection-name properties then
            // fall back to the row's own connection columns.
            string connName = null;

			// The int is cast without a range check; values that match no case leave connName
			// null.
			DataProviderType providerType = (DataProviderType)provider;
			switch( providerType )
			{
                case DataProviderType.BOS:
                    connName = "Connection_BOS";
                    break;
				case DataProviderType.HOS:
					connName = "Connection_HOS";
					break;
				case DataProviderType.COS:
					connName = "Connection_COS";
					break;
				// Other (4) uses a named default connection instead of the row's connection
				// column.
				case DataProviderType.Other:
					connName = "Connection_Default";
					break;
			}

			return connName;
		}

		/// <summary>
		/// Guards every read and write of taskRow, so a property read never sees a row that
		/// RefreshTask is replacing.
		/// </summary>
		protected readonly object syncObjRow = new object();
		/// <summary>
		/// Overwritten in the private constructor from the DETaskInitializationMode setting; a
		/// nonzero value keeps P_InProcess tasks from being reset by the Mark methods.
		/// </summary>
		protected readonly int taskInitializationMode = 1;	// 0 - client-based system, service - checks only; 1 - (default) server-based system - two attempts of task processing
		/// <summary>
		/// Stored by both constructors.
		/// </summary>
		protected ITaskManager taskManager;
		protected DataRow taskRow;
		protected DataSet additionalInfo;

        /// <summary>
        /// Static, so both settings are read once per process, with 300 and 0 passed as the
        /// defaults.
        /// </summary>
        protected internal static readonly uint absoluteScheduleActualRunPeriod = SettingsParser.GetAppSetting("DEAbsoluteScheduleActualRunPeriod", (uint)300);
        protected internal static readonly byte alwaysRunAbsoluteScheduledTasks = SettingsParser.GetAppSetting("DEAlwaysRunAbsoluteScheduledTasks", (byte)0);
		/// <summary>
		/// Provider type tracked by source and destination provider types (DETask.SourceProvider, DETask.DestProvider) 
		/// </summary>
		internal enum DataProviderType
		{
			/// <summary>
			/// Mapped to no fixed connection in ConnectionNameFromProvider, so the row's
			/// connection-name columns are used instead.
			/// </summary>
			External = 0,
			BOS = 1,		// Connection_BOS
			HOS = 2,		// Connection_HOS
			COS = 3,		// Connection_COS
			Other = 4
		}
		
		#region Contructors

		/// <summary>
		/// Unit codes stored in the ExecuteEveryType column and matched in GetNextRunInterval.
		/// </summary>
		private const int ExecuteEveryTypeSeconds = 1;
		private const int ExecuteEveryTypeMinutes = 2;
		private const int ExecuteEveryTypeHours = 3;
		private const int ExecuteEveryTypeDays = 4;
		private const int ExecuteEveryTypeWeeks = 5;
		private const int ExecuteEveryTypeMonths = 6;

		/// <summary>
		/// The hidden constructor.
		/// </summary>
		private Task()
		{
			// Runs before either public constructor body, so the mode is known before any refresh
			// or status change.
			taskInitializationMode = SettingsParser.GetAppSetting( "DETaskInitializationMode", taskInitializationMode );
		}
		
		/// <summary>
		/// By dataRow.
		/// </summary>
		/// <param name="taskManager"></param>
		/// <param name="taskRow"></param>
		public Task( ITaskManager taskManager, DataRow taskRow ) : this()
		{
			// Takes the given row as it is, with no database read; the first Mark call refreshes
			// it.
			this.taskManager = taskManager;
			this.taskRow = taskRow;
		}

		/// <summary>
		/// By task ID.
		/// </summary>
		/// <param name="taskManager"></param>
		/// <param name="taskID"></param>
		public Task( ITaskManager taskManager, int taskID ) : this()
		{
			this.taskManager = taskManager;
			// Loads the row immediately and throws if the task is missing, blocked or cannot be
			// read, so a constructed task always has a row.
			if( ! RefreshTask( taskID ) )
				throw new Exception("Cannot load task!");
		}

		#endregion
	}
}
