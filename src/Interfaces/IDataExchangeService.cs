using System;

namespace DataExchange.Interfaces
{
	/// <summary>
	/// The data exchange service that hosts the task manager.
	/// </summary>
	public interface IDataExchangeService
	{
		/// <summary>
		/// Log of the service.
		/// </summary>
		IDataExchangeLogger DataExchangeLogger { get; }

		/// <summary>
		/// Connections and server state.
		/// </summary>
		IExternalService ExternalService { get; }

		/// <summary>
		/// Exchange sessions.
		/// </summary>
		IExchangeManager ExchangeManager { get; }

		/// <summary>
		/// Data providers.
		/// </summary>
		IDataManager DataManager { get; }

		/// <summary>
		/// Transformations; callers cast it to ITransformationProvider.
		/// </summary>
		object TransformationManager { get; }

		/// <summary>
		/// Indicates whether the service starts nothing and writes nothing.
		/// </summary>
		bool IsSilentMode { get; }

		/// <summary>
		/// Identifier of this site.
		/// </summary>
		Guid SiteID { get; }

		/// <summary>
		/// Version of the data root.
		/// </summary>
		string RootVersion { get; }

		/// <summary>
		/// Prepares a script for the default connection.
		/// </summary>
		string PrepareSqlScript( string script );

		/// <summary>
		/// Prepares a script for the named connection.
		/// </summary>
		string PrepareSqlScript( string script, string connectionName );

		/// <summary>
		/// Gets a site's identifier by its code, Guid.Empty when unknown.
		/// </summary>
		Guid GetSiteIdentifierByCode( string siteCode );

		/// <summary>
		/// Gets a site's number on a connection, below 0 when not registered.
		/// </summary>
		int GetSiteID( Guid siteIdentifier, string connectionName );

		/// <summary>
		/// Registers a site for a connection.
		/// </summary>
		void RegisterSiteForConnection( Guid siteIdentifier, string connectionName );
	}
}
