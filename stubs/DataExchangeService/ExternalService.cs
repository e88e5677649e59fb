// Stand-in for the external service of the data exchange service: SQL connections by name from
// App.config, the server's safe mode and the enabled configurations.
using System;
using System.Configuration;
using System.Data.SqlClient;
using DataExchange.Interfaces;
using DataExchange.Types;

namespace DataExchange.Service
{
	/// <summary>
	/// Connections and server state of the hosting service.
	/// </summary>
	public class ExternalService : IExternalService
	{
		/// <summary>
		/// Opens the connection string of that name, Connection_Default for null.
		/// </summary>
		public SqlConnection GetSqlConnectionByName( string connectionName )
		{
			SqlConnection connection = new SqlConnection( ConfigurationManager.ConnectionStrings[ connectionName ?? "Connection_Default" ].ConnectionString );
			connection.Open();
			return connection;
		}

		/// <summary>
		/// Safe mode of the whole server.
		/// </summary>
		public bool SafeMode
		{
			get;
			set;
		}

		/// <summary>
		/// True for an empty list, else when every name of the comma list is in the setting DEEnabledConfigurations.
		/// </summary>
		public bool IsConfigurationListEnabled( string configurationList )
		{
			string[] enabled = SettingsParser.GetAppSetting( "DEEnabledConfigurations", string.Empty ).Split( ',' );
			foreach( string name in configurationList.Split( ',' ) )
				if( name.Trim().Length > 0 && Array.FindIndex( enabled, delegate( string item ) { return item.Trim() == name.Trim(); } ) < 0 )
					return false;
			return true;
		}
	}
}
