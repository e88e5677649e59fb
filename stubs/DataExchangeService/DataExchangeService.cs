// Stand-in for the data exchange service that hosts the task manager: its settings, sites and
// parts, read from the App.config of the process.
using System;
using System.Collections.Generic;
using DataExchange.Interfaces;
using DataExchange.Types;

namespace DataExchange.Service
{
	/// <summary>
	/// The hosting data exchange service, as far as the task manager calls it.
	/// </summary>
	public class DataExchangeService : IDataExchangeService
	{
		/// <summary>
		/// Log of the service.
		/// </summary>
		public IDataExchangeLogger DataExchangeLogger
		{
			get
			{
				return logger;
			}
		}

		/// <summary>
		/// Connections and server state.
		/// </summary>
		public IExternalService ExternalService
		{
			get
			{
				return externalService;
			}
		}

		/// <summary>
		/// Exchange sessions.
		/// </summary>
		public IExchangeManager ExchangeManager
		{
			get
			{
				return exchangeManager;
			}
		}

		/// <summary>
		/// Data providers.
		/// </summary>
		public IDataManager DataManager
		{
			get
			{
				return dataManager;
			}
		}

		/// <summary>
		/// Transformations.
		/// </summary>
		public object TransformationManager
		{
			get
			{
				return transformationManager;
			}
		}

		/// <summary>
		/// Silent when the setting DESilentMode is 1.
		/// </summary>
		public bool IsSilentMode
		{
			get
			{
				return SettingsParser.GetAppSetting( "DESilentMode", 0 ) == 1;
			}
		}

		/// <summary>
		/// This site, the setting DESiteID.
		/// </summary>
		public Guid SiteID
		{
			get
			{
				return new Guid( SettingsParser.GetAppSetting( "DESiteID", Guid.Empty.ToString() ) );
			}
		}

		/// <summary>
		/// The setting DERootVersion.
		/// </summary>
		public string RootVersion
		{
			get
			{
				return SettingsParser.GetAppSetting( "DERootVersion", string.Empty );
			}
		}

		/// <summary>
		/// Returns the script unchanged: the stand-in's connections take it as it is.
		/// </summary>
		public string PrepareSqlScript( string script )
		{
			return script;
		}

		/// <summary>
		/// Returns the script unchanged: the stand-in's connections take it as it is.
		/// </summary>
		public string PrepareSqlScript( string script, string connectionName )
		{
			return script;
		}

		/// <summary>
		/// Gets a site's identifier from the CODE=guid pairs of the setting DESites.
		/// </summary>
		/// <returns>The identifier, Guid.Empty for an unknown code.</returns>
		public Guid GetSiteIdentifierByCode( string siteCode )
		{
			string identifier;
			Dictionary<string, string> sites = SettingsParser.GetParametersFromString( SettingsParser.GetAppSetting( "DESites", string.Empty ) );
			return siteCode != null && sites.TryGetValue( siteCode.Trim(), out identifier ) ? new Guid( identifier ) : Guid.Empty;
		}

		/// <summary>
		/// Gets the number RegisterSiteForConnection gave the site on the connection.
		/// </summary>
		/// <returns>The number, -1 when the site is not registered.</returns>
		public int GetSiteID( Guid siteIdentifier, string connectionName )
		{
			int siteId;
			lock( registeredSites )
				return registeredSites.TryGetValue( siteIdentifier + "/" + connectionName, out siteId ) ? siteId : -1;
		}

		/// <summary>
		/// Registers the site for the connection under the next free number.
		/// </summary>
		public void RegisterSiteForConnection( Guid siteIdentifier, string connectionName )
		{
			lock( registeredSites )
				if( !registeredSites.ContainsKey( siteIdentifier + "/" + connectionName ) )
					registeredSites.Add( siteIdentifier + "/" + connectionName, registeredSites.Count + 1 );
		}

		private readonly IDataExchangeLogger logger = new ConsoleLogger();
		private readonly IExternalService externalService = new ExternalService();
		private readonly IExchangeManager exchangeManager = new ExchangeManager();
		private readonly IDataManager dataManager = new DataManager();
		private readonly ITransformationProvider transformationManager = new TransformationManager();
		private readonly Dictionary<string, int> registeredSites = new Dictionary<string, int>();
	}
}
