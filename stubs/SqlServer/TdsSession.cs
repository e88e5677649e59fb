// Stand-in for Microsoft SQL Server: one client's TDS conversation (after the public MS-TDS
// description), as far as System.Data.SqlClient needs it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServer
{
	/// <summary>
	/// Serves one TDS client: PRELOGIN, LOGIN7, SQL batches and sp_executesql calls.
	/// </summary>
	class TdsSession
	{
		private const byte PacketSqlBatch = 0x01;
		private const byte PacketRpc = 0x03;
		private const byte PacketReply = 0x04;
		private const byte PacketAttention = 0x06;
		private const byte PacketLogin7 = 0x10;
		private const byte PacketPreLogin = 0x12;

		private const byte TokenReturnStatus = 0x79;
		private const byte TokenColMetadata = 0x81;
		private const byte TokenError = 0xAA;
		private const byte TokenLoginAck = 0xAD;
		private const byte TokenRow = 0xD1;
		private const byte TokenEnvChange = 0xE3;
		private const byte TokenDone = 0xFD;
		private const byte TokenDoneProc = 0xFE;
		private const byte TokenDoneInProc = 0xFF;

		private const ushort DoneMore = 0x01;
		private const ushort DoneError = 0x02;
		private const ushort DoneCount = 0x10;
		private const ushort DoneAttention = 0x20;

		private const byte TypeIntN = 0x26;
		private const byte TypeDateTimeN = 0x6F;
		private const byte TypeNVarChar = 0xE7;

		/// <summary>
		/// Collation Latin1_General_CI_AS, the server's default.
		/// </summary>
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		private static readonly DateTime BaseDate = new DateTime( 1900, 1, 1 );

		private readonly TdsServer server;
		private readonly Stream stream;
		private int packetSize = 4096;
		private byte packetId;

		/// <summary>
		/// By server and the client's stream.
		/// </summary>
		public TdsSession( TdsServer server, Stream stream )
		{
			this.server = server;
			this.stream = stream;
		}

		/// <summary>
		/// Answers the client's messages until it disconnects.
		/// </summary>
		public void Run()
		{
			byte type;
			byte[] message;
			while( ( message = ReadMessage( out type ) ) != null )
			{
				switch( type )
				{
					case PacketPreLogin:
						Send( PreLoginReply() );
						break;
					case PacketLogin7:
						Send( LoginReply( message ) );
						break;
					case PacketSqlBatch:
						Send( Execute( Encoding.Unicode.GetString( message, BitConverter.ToInt32( message, 0 ), message.Length - BitConverter.ToInt32( message, 0 ) ), new Dictionary<string, object>(), false ) );
						break;
					case PacketRpc:
						Send( Rpc( message ) );
						break;
					case PacketAttention:
						Send( Done( TokenDone, DoneAttention, 0 ) );
						break;
				}
			}
		}

		/// <summary>
		/// Reads one message, joining its packets up to the one with the end-of-message bit.
		/// </summary>
		/// <returns>The message, null when the client has disconnected.</returns>
		private byte[] ReadMessage( out byte type )
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[ 8 ];
			type = 0;
			do
			{
				if( !ReadFully( header, header.Length ) )
					return null;
				type = header[ 0 ];
				byte[] data = new byte[ ( header[ 2 ] << 8 | header[ 3 ] ) - 8 ];
				if( !ReadFully( data, data.Length ) )
					return null;
				message.Write( data, 0, data.Length );
			}
			while( ( header[ 1 ] & 0x01 ) == 0 );
			return message.ToArray();
		}

		/// <summary>
		/// Fills the buffer from the stream.
		/// </summary>
		private bool ReadFully( byte[] buffer, int count )
		{
			int read = 0;
			while( read < count )
			{
				int n = stream.Read( buffer, read, count - read );
				if( n <= 0 )
					return false;
				read += n;
			}
			return true;
		}

		/// <summary>
		/// Sends a reply, split into packets of the negotiated size.
		/// </summary>
		private void Send( byte[] payload )
		{
			int offset = 0;
			do
			{
				int length = Math.Min( packetSize - 8, payload.Length - offset );
				bool last = offset + length >= payload.Length;
				byte[] packet = new byte[ length + 8 ];
				packet[ 0 ] = PacketReply;
				packet[ 1 ] = (byte)( last ? 0x01 : 0x00 );
				packet[ 2 ] = (byte)( packet.Length >> 8 );
				packet[ 3 ] = (byte)packet.Length;
				packet[ 6 ] = ++packetId;
				Array.Copy( payload, offset, packet, 8, length );
				stream.Write( packet, 0, packet.Length );
				offset += length;
			}
			while( offset < payload.Length );
			stream.Flush();
		}

		/// <summary>
		/// PRELOGIN answer: version, encryption not supported (so no TLS), no instance, no MARS.
		/// </summary>
		private static byte[] PreLoginReply()
		{
			byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[ 0 ], new byte[] { 0x00 } };
			MemoryStream reply = new MemoryStream();
			int offset = options.Length * 5 + 1;
			for( int i = 0; i < options.Length; i++ )
			{
				reply.Write( new byte[] { (byte)i, (byte)( offset >> 8 ), (byte)offset, 0, (byte)options[ i ].Length }, 0, 5 );
				offset += options[ i ].Length;
			}
			reply.WriteByte( 0xFF );
			foreach( byte[] option in options )
				reply.Write( option, 0, option.Length );
			return reply.ToArray();
		}

		/// <summary>
		/// LOGIN7 answer for any user: database, collation and packet size, LOGINACK for TDS 7.4, DONE.
		/// </summary>
		private byte[] LoginReply( byte[] login )
		{
			int requested = BitConverter.ToInt32( login, 8 );
			string database = Encoding.Unicode.GetString( login, BitConverter.ToUInt16( login, 68 ), BitConverter.ToUInt16( login, 70 ) * 2 );
			MemoryStream reply = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( reply );
			WriteToken( writer, TokenEnvChange, delegate( BinaryWriter w )
			{
				w.Write( (byte)1 );
				WriteBVarChar( w, database.Length > 0 ? database : "master" );
				WriteBVarChar( w, "master" );
			} );
			WriteToken( writer, TokenEnvChange, delegate( BinaryWriter w )
			{
				w.Write( (byte)7 );
				w.Write( (byte)Collation.Length );
				w.Write( Collation );
				w.Write( (byte)0 );
			} );
			if( requested >= 512 && requested <= 32767 )
				packetSize = requested;
			WriteToken( writer, TokenEnvChange, delegate( BinaryWriter w )
			{
				w.Write( (byte)4 );
				WriteBVarChar( w, packetSize.ToString( CultureInfo.InvariantCulture ) );
				WriteBVarChar( w, "4096" );
			} );
			WriteToken( writer, TokenLoginAck, delegate( BinaryWriter w )
			{
				w.Write( (byte)1 );
				w.Write( new byte[] { 0x74, 0x00, 0x00, 0x04 } );
				WriteBVarChar( w, "SQL Server stand-in" );
				w.Write( new byte[] { 15, 0, 0x07, 0xD0 } );
			} );
			writer.Write( Done( TokenDone, 0, 0 ) );
			return reply.ToArray();
		}

		/// <summary>
		/// Runs an RPC request: sp_executesql with its statement and named parameter values.
		/// </summary>
		private byte[] Rpc( byte[] message )
		{
			int pos = BitConverter.ToInt32( message, 0 );
			string procedure;
			try
			{
				ushort nameLength = BitConverter.ToUInt16( message, pos );
				pos += 2;
				if( nameLength == 0xFFFF )
				{
					procedure = BitConverter.ToUInt16( message, pos ) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16( message, pos );
					pos += 2;
				}
				else
				{
					procedure = Encoding.Unicode.GetString( message, pos, nameLength * 2 );
					pos += nameLength * 2;
				}
				pos += 2;
				List<object> values = new List<object>();
				Dictionary<string, object> parameters = new Dictionary<string, object>();
				while( pos < message.Length && message[ pos ] != 0x80 && message[ pos ] != 0xFF )
				{
					string name = Encoding.Unicode.GetString( message, pos + 1, message[ pos ] * 2 );
					pos += 1 + message[ pos ] * 2 + 1;
					object value = ReadValue( message, ref pos );
					if( values.Count >= 2 )
						parameters[ name ] = value;
					values.Add( value );
				}
				if( !procedure.Equals( "sp_executesql", StringComparison.OrdinalIgnoreCase ) || values.Count == 0 )
					throw new NotSupportedException( string.Format( "Procedure [{0}] is not supported by the stand-in.", procedure ) );
				return Execute( (string)values[ 0 ], parameters, true );
			}
			catch( Exception e )
			{
				return Error( e, TokenDoneProc );
			}
		}

		/// <summary>
		/// Reads one RPC parameter value with its TYPE_INFO: the int, datetime and nvarchar values
		/// SqlClient sends, and NULL.
		/// </summary>
		private static object ReadValue( byte[] message, ref int pos )
		{
			byte type = message[ pos++ ];
			if( type == TypeIntN || type == TypeDateTimeN )
			{
				int length = message[ pos + 1 ];
				pos += 2 + length;
				if( length == 0 )
					return null;
				if( type == TypeDateTimeN )
					return BaseDate.AddDays( BitConverter.ToInt32( message, pos - 8 ) ).AddTicks( (long)Math.Round( BitConverter.ToUInt32( message, pos - 4 ) * 10000000.0 / 300 ) );
				return length == 1 ? message[ pos - 1 ] : length == 2 ? BitConverter.ToInt16( message, pos - 2 ) : length == 4 ? BitConverter.ToInt32( message, pos - 4 ) : (object)BitConverter.ToInt64( message, pos - 8 );
			}
			if( type != TypeNVarChar )
				throw new NotSupportedException( string.Format( "Parameter type 0x{0:X2} is not supported by the stand-in.", type ) );
			ushort maxLength = BitConverter.ToUInt16( message, pos );
			pos += 2 + Collation.Length;
			byte[] data;
			if( maxLength == 0xFFFF )
				data = ReadPlp( message, ref pos );
			else
			{
				ushort length = BitConverter.ToUInt16( message, pos );
				pos += 2;
				data = length == 0xFFFF ? null : Slice( message, pos, length );
				pos += data == null ? 0 : length;
			}
			return data == null ? null : Encoding.Unicode.GetString( data );
		}

		/// <summary>
		/// Reads a partially length-prefixed value: total length, then chunks up to a zero chunk.
		/// </summary>
		private static byte[] ReadPlp( byte[] message, ref int pos )
		{
			ulong total = BitConverter.ToUInt64( message, pos );
			pos += 8;
			if( total == ulong.MaxValue )
				return null;
			MemoryStream data = new MemoryStream();
			int chunk;
			while( ( chunk = BitConverter.ToInt32( message, pos ) ) > 0 )
			{
				data.Write( message, pos + 4, chunk );
				pos += 4 + chunk;
			}
			pos += 4;
			return data.ToArray();
		}

		/// <summary>
		/// Runs the statements in SQLite and answers with their result sets, or with the error.
		/// </summary>
		private byte[] Execute( string sql, Dictionary<string, object> parameters, bool rpc )
		{
			SqlResult result;
			try
			{
				result = server.Execute( sql, parameters );
			}
			catch( Exception e )
			{
				return Error( e, rpc ? TokenDoneProc : TokenDone );
			}
			MemoryStream reply = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( reply );
			byte done = rpc ? TokenDoneInProc : TokenDone;
			foreach( SqlResultSet set in result.Sets )
			{
				WriteSet( writer, set );
				writer.Write( Done( done, DoneMore | DoneCount, set.Rows.Count ) );
			}
			if( rpc )
			{
				if( result.Sets.Count == 0 )
					writer.Write( Done( done, DoneMore | DoneCount, result.RecordsAffected ) );
				writer.Write( TokenReturnStatus );
				writer.Write( 0 );
				writer.Write( Done( TokenDoneProc, 0, 0 ) );
			}
			else
				writer.Write( Done( done, DoneCount, result.RecordsAffected ) );
			return reply.ToArray();
		}

		/// <summary>
		/// Writes COLMETADATA and the rows, typed from the declared column types: int as INTN 4,
		/// datetime as DATETIMN 8, the rest as NVARCHAR.
		/// </summary>
		private static void WriteSet( BinaryWriter writer, SqlResultSet set )
		{
			int count = set.Names.Count;
			byte[] kinds = new byte[ count ];
			writer.Write( TokenColMetadata );
			writer.Write( (ushort)count );
			for( int i = 0; i < count; i++ )
			{
				string type = set.Types[ i ];
				kinds[ i ] = type.StartsWith( "int" ) ? TypeIntN : type.StartsWith( "datetime" ) ? TypeDateTimeN : TypeNVarChar;
				writer.Write( 0 );
				writer.Write( (ushort)0x0001 );
				if( kinds[ i ] == TypeNVarChar )
				{
					writer.Write( TypeNVarChar );
					writer.Write( (ushort)8000 );
					writer.Write( Collation );
				}
				else
				{
					writer.Write( kinds[ i ] );
					writer.Write( kinds[ i ] == TypeDateTimeN ? (byte)8 : (byte)4 );
				}
				WriteBVarChar( writer, set.Names[ i ] );
			}
			foreach( object[] row in set.Rows )
			{
				writer.Write( TokenRow );
				for( int i = 0; i < count; i++ )
				{
					object value = row[ i ];
					bool isNull = value == null || value is DBNull;
					if( kinds[ i ] == TypeNVarChar )
					{
						string text = isNull ? null : value is DateTime ? ((DateTime)value).ToString( "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture ) : Convert.ToString( value, CultureInfo.InvariantCulture );
						writer.Write( isNull ? (ushort)0xFFFF : (ushort)( text.Length * 2 ) );
						if( !isNull )
							writer.Write( Encoding.Unicode.GetBytes( text ) );
					}
					else if( isNull )
						writer.Write( (byte)0 );
					else if( kinds[ i ] == TypeDateTimeN )
					{
						DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse( value.ToString(), CultureInfo.InvariantCulture );
						int days = ( date.Date - BaseDate ).Days;
						long ticks = (long)Math.Round( date.TimeOfDay.Ticks * 300.0 / 10000000 );
						if( ticks >= 300L * 86400 )
						{
							days++;
							ticks = 0;
						}
						writer.Write( (byte)8 );
						writer.Write( days );
						writer.Write( (uint)ticks );
					}
					else
					{
						writer.Write( (byte)4 );
						writer.Write( Convert.ToInt32( value, CultureInfo.InvariantCulture ) );
					}
				}
			}
		}

		/// <summary>
		/// An ERROR token of class 16, so the client throws SqlException, and DONE with the error bit.
		/// </summary>
		private static byte[] Error( Exception e, byte done )
		{
			MemoryStream reply = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( reply );
			WriteToken( writer, TokenError, delegate( BinaryWriter w )
			{
				w.Write( 50000 );
				w.Write( (byte)1 );
				w.Write( (byte)16 );
				w.Write( (ushort)e.Message.Length );
				w.Write( Encoding.Unicode.GetBytes( e.Message ) );
				WriteBVarChar( w, "SqlServer" );
				WriteBVarChar( w, string.Empty );
				w.Write( 1 );
			} );
			writer.Write( Done( done, DoneError, 0 ) );
			return reply.ToArray();
		}

		/// <summary>
		/// A DONE, DONEPROC or DONEINPROC token.
		/// </summary>
		private static byte[] Done( byte token, int status, long count )
		{
			MemoryStream done = new MemoryStream();
			BinaryWriter writer = new BinaryWriter( done );
			writer.Write( token );
			writer.Write( (ushort)status );
			writer.Write( (ushort)0 );
			writer.Write( count );
			return done.ToArray();
		}

		/// <summary>
		/// Writes a token with its USHORT length before the body.
		/// </summary>
		private static void WriteToken( BinaryWriter writer, byte token, Action<BinaryWriter> body )
		{
			MemoryStream data = new MemoryStream();
			body( new BinaryWriter( data ) );
			writer.Write( token );
			writer.Write( (ushort)data.Length );
			writer.Write( data.ToArray() );
		}

		/// <summary>
		/// Writes a string with its one-byte length in characters.
		/// </summary>
		private static void WriteBVarChar( BinaryWriter writer, string text )
		{
			writer.Write( (byte)text.Length );
			writer.Write( Encoding.Unicode.GetBytes( text ) );
		}

		/// <summary>
		/// Copies part of an array.
		/// </summary>
		private static byte[] Slice( byte[] data, int pos, int length )
		{
			byte[] result = new byte[ length ];
			Array.Copy( data, pos, result, 0, length );
			return result;
		}
	}
}
