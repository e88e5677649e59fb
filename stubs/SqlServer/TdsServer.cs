// Stand-in for Microsoft SQL Server, which these machines cannot run: a TDS listener on
// 127.0.0.1 that System.Data.SqlClient connects to, and that hands each statement to SQLite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
	/// <summary>
	/// Listens for TDS clients and runs their statements on one shared SQLite connection.
	/// </summary>
	public class TdsServer
	{
		/// <summary>
		/// Opens the database; the scripts run when it is created.
		/// </summary>
		/// <param name="port">Port on 127.0.0.1.</param>
		/// <param name="database">SQLite file, or :memory:.</param>
		/// <param name="scripts">Script files run on a new database.</param>
		public TdsServer( int port, string database, params string[] scripts )
		{
			bool created = database == ":memory:" || !File.Exists( database );
			connection = new SqliteConnection( "Data Source=" + database );
			connection.Open();
			if( created )
				foreach( string script in scripts )
					Execute( File.ReadAllText( script ), new Dictionary<string, object>() );
			listener = new TcpListener( IPAddress.Loopback, port );
		}

		/// <summary>
		/// Starts accepting clients on a background thread.
		/// </summary>
		public void Start()
		{
			listener.Start();
			Thread thread = new Thread( Accept );
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// Stops listening, closes every client and the database.
		/// </summary>
		public void Stop()
		{
			listener.Stop();
			lock( clients )
				foreach( TcpClient client in clients )
					client.Close();
			lock( syncObj )
				connection.Close();
		}

		/// <summary>
		/// Runs a statement batch with its parameters, under the lock of the shared connection.
		/// </summary>
		/// <returns>The result sets and the number of changed rows.</returns>
		public SqlResult Execute( string sql, Dictionary<string, object> parameters )
		{
			SqlResult result = new SqlResult();
			lock( syncObj )
			{
				using( SqliteCommand command = new SqliteCommand( sql, connection ) )
				{
					foreach( KeyValuePair<string, object> parameter in parameters )
					{
						object value = parameter.Value is DateTime ? ((DateTime)parameter.Value).ToString( "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture ) : parameter.Value;
						command.Parameters.Add( new SqliteParameter( parameter.Key, value ?? DBNull.Value ) );
					}
					using( SqliteDataReader reader = command.ExecuteReader() )
					{
						do
						{
							if( reader.FieldCount > 0 )
								result.Sets.Add( ReadSet( reader ) );
						}
						while( reader.NextResult() );
						result.RecordsAffected = Math.Max( reader.RecordsAffected, 0 );
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Reads the rows of the current result set, with the declared column types.
		/// </summary>
		private static SqlResultSet ReadSet( SqliteDataReader reader )
		{
			SqlResultSet set = new SqlResultSet();
			for( int i = 0; i < reader.FieldCount; i++ )
			{
				set.Names.Add( reader.GetName( i ) );
				set.Types.Add( ( reader.GetDataTypeName( i ) ?? string.Empty ).ToLowerInvariant() );
			}
			while( reader.Read() )
			{
				object[] row = new object[ reader.FieldCount ];
				reader.GetValues( row );
				set.Rows.Add( row );
			}
			return set;
		}

		/// <summary>
		/// Accepts clients until the listener stops, each served on its own thread.
		/// </summary>
		private void Accept()
		{
			try
			{
				while( true )
				{
					TcpClient client = listener.AcceptTcpClient();
					client.NoDelay = true;
					lock( clients )
						clients.Add( client );
					Thread thread = new Thread( delegate()
					{
						try
						{
							new TdsSession( this, client.GetStream() ).Run();
						}
						catch( Exception )
						{
						}
						finally
						{
							client.Close();
							lock( clients )
								clients.Remove( client );
						}
					} );
					thread.IsBackground = true;
					thread.Start();
				}
			}
			catch( SocketException )
			{
			}
			catch( ObjectDisposedException )
			{
			}
		}

		private readonly object syncObj = new object();
		private readonly SqliteConnection connection;
		private readonly TcpListener listener;
		private readonly List<TcpClient> clients = new List<TcpClient>();
	}
}
