using System;

namespace DataExchange.Interfaces
{
	/// <summary>
	/// Called when an exchange session reports progress or ends.
	/// </summary>
	/// <param name="id">Session ID.</param>
	/// <param name="state">State of the session.</param>
	public delegate void ExchangeFinishedDelegate( Guid id, object state );

	/// <summary>
	/// Starts and stops client data exchange sessions.
	/// </summary>
	public interface IExchangeManager
	{
		/// <summary>
		/// Gets the transports that can carry the described data.
		/// </summary>
		IClientTransport[] GetAvailableClientTransports( IDataDescription dataDescription );

		/// <summary>
		/// Starts a session.
		/// </summary>
		/// <returns>Session ID, Guid.Empty when the session is not started.</returns>
		Guid StartClientDataExchange( IClientTransport[] transports, IDataDescription dataDescription, ExchangeFinishedDelegate finished );

		/// <summary>
		/// Stops a session.
		/// </summary>
		void StopClientDataExchange( Guid sessionId );
	}
}
