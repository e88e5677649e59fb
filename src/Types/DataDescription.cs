using System.Collections;
using System.Data;
using DataExchange.Interfaces;

namespace DataExchange.Types
{
	/// <summary>
	/// Description of the data one exchange session transports.
	/// </summary>
	public class DataDescription : IDataDescription
	{
		/// <summary>
		/// Additional data supplied by the task and the caller.
		/// </summary>
		public DataSet AdditionalInfo
		{
			get
			{
				return additionalInfo;
			}
		}

		/// <summary>
		/// Settings of the source and target providers.
		/// </summary>
		public DataSet ProviderInfo
		{
			get
			{
				return providerInfo;
			}
		}

		/// <summary>
		/// Settings of the transported data.
		/// </summary>
		public DataSet DataInfo
		{
			get
			{
				return dataInfo;
			}
		}

		/// <summary>
		/// Settings of the data transformation.
		/// </summary>
		public DataSet TransformationInfo
		{
			get
			{
				return transformationInfo;
			}
		}

		/// <summary>
		/// Settings of the task.
		/// </summary>
		public DataSet TaskInfo
		{
			get
			{
				return taskInfo;
			}
		}

		/// <summary>
		/// Values handed between the task manager and the exchange session.
		/// </summary>
		public IDictionary Properties
		{
			get
			{
				return properties;
			}
		}

		/// <summary>
		/// Indicates whether the description is a full synchronization package.
		/// </summary>
		/// <param name="dataDescription"></param>
		/// <returns>True when DataInfo's setting FullSynchroFirstTime is "1"; false for null.</returns>
		public static bool IsFullSynchroPackage( IDataDescription dataDescription )
		{
			return dataDescription != null && SettingsParser.GetSetting( dataDescription.DataInfo, "FullSynchroFirstTime" ) == "1";
		}

		private readonly DataSet additionalInfo = new DataSet( "AdditionalInfo" );
		private readonly DataSet providerInfo = new DataSet( "ProviderInfo" );
		private readonly DataSet dataInfo = new DataSet( "DataInfo" );
		private readonly DataSet transformationInfo = new DataSet( "TransformationInfo" );
		private readonly DataSet taskInfo = new DataSet( "TaskInfo" );
		private readonly Hashtable properties = new Hashtable();
	}
}
