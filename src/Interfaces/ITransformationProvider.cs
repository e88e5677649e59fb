namespace DataExchange.Interfaces
{
	/// <summary>
	/// Transforms data descriptions into and from a data provider's format.
	/// </summary>
	public interface ITransformationProvider
	{
		/// <summary>
		/// Indicates whether the description can be transformed for the provider.
		/// </summary>
		bool CanTransformData( IDataProvider dataProvider, IDataDescription dataDescription );

		/// <summary>
		/// Transforms the description into the provider's format.
		/// </summary>
		IDataDescription TransformDataIntoDataProviderFormat( IDataProvider dataProvider, IDataDescription dataDescription );

		/// <summary>
		/// Transforms the description back from the provider's format.
		/// </summary>
		IDataDescription TransformDataFromDataProviderFormat( IDataProvider dataProvider, IDataDescription dataDescription );
	}
}
