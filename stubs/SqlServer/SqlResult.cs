// Stand-in for Microsoft SQL Server: what one statement batch gave back from SQLite.
using System.Collections.Generic;

namespace SqlServer
{
	/// <summary>
	/// Result sets and the number of changed rows of one statement batch.
	/// </summary>
	public class SqlResult
	{
		/// <summary>
		/// The result sets, in order.
		/// </summary>
		public readonly List<SqlResultSet> Sets = new List<SqlResultSet>();

		/// <summary>
		/// Number of rows the batch changed.
		/// </summary>
		public int RecordsAffected;
	}

	/// <summary>
	/// Column names, declared types and rows of one result set.
	/// </summary>
	public class SqlResultSet
	{
		/// <summary>
		/// Column names.
		/// </summary>
		public readonly List<string> Names = new List<string>();

		/// <summary>
		/// Declared column types, lower case; empty for an expression.
		/// </summary>
		public readonly List<string> Types = new List<string>();

		/// <summary>
		/// The rows.
		/// </summary>
		public readonly List<object[]> Rows = new List<object[]>();
	}
}
