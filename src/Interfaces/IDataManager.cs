namespace DataExchange.Interfaces
{
	/// <summary>
	/// Gives the data providers of the service.
	/// </summary>
	public interface IDataManager
	{
		/// <summary>
		/// Gets the provider that receives the described data, or null.
		/// </summary>
		IDataProvider GetTargetDataProvider( IDataDescription dataDescription );
	}
}
