using System.Data.SqlClient;

namespace DataExchange.Interfaces
{
	/// <summary>
	/// Connections and server state of the hosting service.
	/// </summary>
	public interface IExternalService
	{
		/// <summary>
		/// Gets an opened connection by its name, the default one for null.
		/// </summary>
		SqlConnection GetSqlConnectionByName( string connectionName );

		/// <summary>
		/// Safe mode of the whole server.
		/// </summary>
		bool SafeMode { get; set; }

		/// <summary>
		/// Indicates whether every configuration of the comma-delimited list is enabled.
		/// </summary>
		bool IsConfigurationListEnabled( string configurationList );
	}
}
