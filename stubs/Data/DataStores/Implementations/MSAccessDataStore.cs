// Stand-in for the maker's Data library: a Microsoft Access database file (System.Data.OleDb with the ACE provider,
// which exists on Windows only), for Connect data sources. With a workgroup (system) database the user logs in to it;
// otherwise the password opens the file. The schema comes from the provider's schema rowsets.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Linq;
using Data.DataStores.Querying;
using Data.DataStores.Schema;
using Logging;

namespace Data.DataStores.Implementations
{
	public class MSAccessDataStore : SqlDataStore
	{
		private readonly string _connectionString;
		private readonly string _filename;
		private readonly ILogger _logger;

		public MSAccessDataStore(string filename, string database, string user, string password, ILogger logger)
		{
			var builder = new OleDbConnectionStringBuilder { Provider = "Microsoft.ACE.OLEDB.12.0", DataSource = filename };
			if (!string.IsNullOrEmpty(database))
			{
				builder["Jet OLEDB:System database"] = database;
				builder["User ID"] = user;
				builder["Password"] = password;
			}
			else if (!string.IsNullOrEmpty(password))
			{
				builder["Jet OLEDB:Database Password"] = password;
			}
			_connectionString = builder.ConnectionString;
			_filename = filename;
			_logger = logger;
		}

		protected override DbConnection CreateConnection() => new OleDbConnection(_connectionString);

		protected override string LastInsertIdSql => "SELECT @@IDENTITY";

		protected override string Quote(string name) => "[" + name + "]";

		protected override string ParameterMarker(int index) => "?";

		/// <summary>Access has TOP only, so a selection starts at the first row.</summary>
		protected override string Page(string select, Selection selection, bool ordered)
		{
			if (selection.Offset != 0)
				throw new NotSupportedException("Access cannot skip rows.");
			return select.Insert(select.StartsWith("SELECT DISTINCT ") ? 16 : 7, "TOP " + selection.Count + " ");
		}

		protected override string ConditionValue(string condition) => "IIF(" + condition + ", 1, 0)";

		protected override IEnumerable<TableInfo> ReadTables(SqlQuery query) =>
			Rowset(OleDbSchemaGuid.Tables, null, null, null, "TABLE").Select(row => new TableInfo((string)row["TABLE_NAME"])).ToList();

		protected override TableSchema ReadTableSchema(SqlQuery query, Identifier table)
		{
			var columns = Rowset(OleDbSchemaGuid.Columns, null, null, table.Name).OrderBy(row => Convert.ToInt64(row["ORDINAL_POSITION"]))
				.Select(row => new[] { row["COLUMN_NAME"], TypeName((OleDbType)Convert.ToInt32(row["DATA_TYPE"])), row["COLUMN_DEFAULT"] });
			var keys = Rowset(OleDbSchemaGuid.Indexes, null, null, null, null, table.Name).Where(row => true.Equals(row["UNIQUE"]))
				.Select(row => new[] { row["INDEX_NAME"], row["COLUMN_NAME"] });
			return Dialect.Schema(table, columns, keys);
		}

		/// <summary>Access's Date/Time type has a time too.</summary>
		private static string TypeName(OleDbType type) => type == OleDbType.Date ? "DATETIME" : type.ToString();

		private IEnumerable<DataRow> Rowset(Guid schema, params object[] restrictions)
		{
			using (var connection = new OleDbConnection(_connectionString))
			{
				connection.Open();
				return connection.GetOleDbSchemaTable(schema, restrictions).Rows.Cast<DataRow>().ToList();
			}
		}

		protected override DataStoreException Translate(DbException exception)
		{
			_logger.Warning("Access database " + _filename + " reported an error:", exception);
			return base.Translate(exception);
		}
	}
}
