// Stand-in for the data manager of the data exchange service: a target provider that fills in
// nothing.
using DataExchange.Interfaces;
using DataExchange.Types;

namespace DataExchange.Service
{
	/// <summary>
	/// Gives the data providers of the service.
	/// </summary>
	public class DataManager : IDataManager
	{
		/// <summary>
		/// Gives a provider when DataInfo names a TargetDataProviderID, else null.
		/// </summary>
		public IDataProvider GetTargetDataProvider( IDataDescription dataDescription )
		{
			return string.IsNullOrEmpty( SettingsParser.GetSetting( dataDescription.DataInfo, "TargetDataProviderID" ) ) ? null : new DataProvider();
		}

		/// <summary>
		/// A provider that returns the description as given.
		/// </summary>
		private class DataProvider : IDataProvider, ITaskAnalizer
		{
			public IDataDescription FillDataDescriptionForTask( ITask task, IDataDescription dataDescription )
			{
				return dataDescription;
			}
		}
	}
}
