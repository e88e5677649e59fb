namespace DataExchange.Interfaces
{
	/// <summary>
	/// Provider that reads or writes the exchanged data.
	/// </summary>
	public interface IDataProvider
	{
	}
}
