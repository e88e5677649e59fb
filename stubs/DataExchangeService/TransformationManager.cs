// Stand-in for the transformation manager of the data exchange service: transforms nothing.
using DataExchange.Interfaces;
using DataExchange.Types;

namespace DataExchange.Service
{
	/// <summary>
	/// Transforms data descriptions into and from a data provider's format.
	/// </summary>
	public class TransformationManager : ITransformationProvider
	{
		/// <summary>
		/// True when TransformationInfo names a TransformSchema.
		/// </summary>
		public bool CanTransformData( IDataProvider dataProvider, IDataDescription dataDescription )
		{
			return !string.IsNullOrEmpty( SettingsParser.GetSetting( dataDescription.TransformationInfo, "TransformSchema" ) );
		}

		/// <summary>
		/// Returns the description as given.
		/// </summary>
		public IDataDescription TransformDataIntoDataProviderFormat( IDataProvider dataProvider, IDataDescription dataDescription )
		{
			return dataDescription;
		}

		/// <summary>
		/// Returns the description as given.
		/// </summary>
		public IDataDescription TransformDataFromDataProviderFormat( IDataProvider dataProvider, IDataDescription dataDescription )
		{
			return dataDescription;
		}
	}
}
