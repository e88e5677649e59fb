using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Text;

namespace DataExchange.Types
{
	/// <summary>
	/// Reads application settings, Name/Value setting tables and parameter strings.
	/// </summary>
	public static class SettingsParser
	{
		/// <summary>
		/// Name of the default setting table.
		/// </summary>
		private const string SettingsTableName = "Settings";

		/// <summary>
		/// Gets an application setting converted to T.
		/// </summary>
		/// <returns>The setting, or the default value when it is absent or cannot be converted.</returns>
		public static T GetAppSetting<T>( string key, T defaultValue )
		{
			string value = ConfigurationManager.AppSettings[ key ];
			if( value == null )
				return defaultValue;
			try
			{
				return (T)Convert.ChangeType( value.Trim(), typeof( T ), CultureInfo.InvariantCulture );
			}
			catch( Exception )
			{
				return defaultValue;
			}
		}

		/// <summary>
		/// Writes a setting into the table "Settings".
		/// </summary>
		public static void SetSetting( DataSet dataSet, string name, string value )
		{
			SetSetting( dataSet, SettingsTableName, name, value );
		}

		/// <summary>
		/// Writes a setting into the named table, created when missing, replacing the row of that name.
		/// </summary>
		public static void SetSetting( DataSet dataSet, string tableName, string name, string value )
		{
			DataTable table = dataSet.Tables[ tableName ];
			if( table == null )
			{
				table = dataSet.Tables.Add( tableName );
				table.Columns.Add( "Name", typeof( string ) );
				table.Columns.Add( "Value", typeof( string ) );
			}
			DataRow row = FindSetting( table, name );
			if( row == null )
				table.Rows.Add( name, value );
			else
				row[ "Value" ] = value;
		}

		/// <summary>
		/// Reads a setting from the table "Settings".
		/// </summary>
		/// <returns>The value, or null when it is absent.</returns>
		public static string GetSetting( DataSet dataSet, string name )
		{
			DataRow row = FindSetting( dataSet.Tables[ SettingsTableName ], name );
			return row == null || row.IsNull( "Value" ) ? null : row[ "Value" ].ToString();
		}

		/// <summary>
		/// Parses a string of space-separated name=value pairs; a value may be wrapped in double or single quotes.
		/// </summary>
		/// <returns>The parameters; empty for a null or empty string.</returns>
		public static Dictionary<string, string> GetParametersFromString( string parameters )
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			string text = parameters ?? string.Empty;
			int pos = 0;
			while( true )
			{
				pos = SkipSpaces( text, pos );
				int equals = text.IndexOf( '=', pos );
				if( equals < 0 )
					break;
				string name = text.Substring( pos, equals - pos ).Trim();
				pos = SkipSpaces( text, equals + 1 );
				int end;
				string value;
				if( pos < text.Length && ( text[ pos ] == '"' || text[ pos ] == '\'' ) )
				{
					end = text.IndexOf( text[ pos ], pos + 1 );
					if( end < 0 )
						end = text.Length;
					value = text.Substring( pos + 1, end - pos - 1 );
					end++;
				}
				else
				{
					end = pos;
					while( end < text.Length && !char.IsWhiteSpace( text[ end ] ) )
						end++;
					value = text.Substring( pos, end - pos );
				}
				if( name.Length > 0 )
					result[ name ] = value;
				pos = end;
			}
			return result;
		}

		/// <summary>
		/// Writes parameters as space-separated name=value pairs, the format GetParametersFromString reads.
		/// </summary>
		/// <returns>The string, or null for an empty dictionary.</returns>
		public static string GetParamsStringFromDictionary( Dictionary<string, string> parameters )
		{
			if( parameters == null || parameters.Count == 0 )
				return null;
			StringBuilder result = new StringBuilder();
			foreach( KeyValuePair<string, string> parameter in parameters )
			{
				string value = parameter.Value ?? string.Empty;
				if( result.Length > 0 )
					result.Append( ' ' );
				result.Append( parameter.Key ).Append( '=' );
				if( value.Contains( "\"" ) )
					result.Append( '\'' ).Append( value ).Append( '\'' );
				else if( value.Length == 0 || value.Contains( "'" ) || HasSpace( value ) )
					result.Append( '"' ).Append( value ).Append( '"' );
				else
					result.Append( value );
			}
			return result.ToString();
		}

		/// <summary>
		/// Finds the row of a setting, null when the table or the row is missing.
		/// </summary>
		private static DataRow FindSetting( DataTable table, string name )
		{
			if( table != null )
				foreach( DataRow row in table.Rows )
					if( row.RowState != DataRowState.Deleted && name == row[ "Name" ] as string )
						return row;
			return null;
		}

		/// <summary>
		/// Gives the position of the first character from pos that is not white space.
		/// </summary>
		private static int SkipSpaces( string text, int pos )
		{
			while( pos < text.Length && char.IsWhiteSpace( text[ pos ] ) )
				pos++;
			return pos;
		}

		/// <summary>
		/// Indicates whether the value holds white space.
		/// </summary>
		private static bool HasSpace( string value )
		{
			foreach( char c in value )
				if( char.IsWhiteSpace( c ) )
					return true;
			return false;
		}
	}
}
