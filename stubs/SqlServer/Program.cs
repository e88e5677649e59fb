// Stand-in for Microsoft SQL Server, which these machines cannot run: the start of the TDS
// listener that hands each statement to SQLite.
using System;
using System.Threading;

namespace SqlServer
{
	/// <summary>
	/// Starts the stand-in: SqlServer.exe PORT DATABASE [SCRIPT...].
	/// </summary>
	static class Program
	{
		/// <summary>
		/// Listens on 127.0.0.1:PORT over the SQLite DATABASE until the process is stopped; the
		/// SCRIPT files run when the database is created.
		/// </summary>
		static int Main( string[] args )
		{
			if( args.Length < 2 )
			{
				Console.Error.WriteLine( "usage: SqlServer.exe PORT DATABASE [SCRIPT...]" );
				return 1;
			}
			string[] scripts = new string[ args.Length - 2 ];
			Array.Copy( args, 2, scripts, 0, scripts.Length );
			TdsServer server = new TdsServer( int.Parse( args[ 0 ] ), args[ 1 ], scripts );
			server.Start();
			Console.WriteLine( "SQL Server stand-in listening on 127.0.0.1:{0}, database {1}", args[ 0 ], args[ 1 ] );
			Thread.Sleep( Timeout.Infinite );
			return 0;
		}
	}
}
