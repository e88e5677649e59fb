namespace DataExchange.Interfaces
{
	/// <summary>
	/// Transport of a client data exchange session.
	/// </summary>
	public interface IClientTransport
	{
	}
}
