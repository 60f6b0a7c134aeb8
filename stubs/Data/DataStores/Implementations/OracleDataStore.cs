// Stand-in for the maker's Data library: an Oracle database (System.Data.OracleClient over the Oracle client
// library), for Connect data sources. The database is a service name on the server, or, with a file, an alias in that
// tnsnames.ora file. The tables are the user's own.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OracleClient;
using System.IO;
using System.Linq;
using Data.DataStores.Querying;
using Data.DataStores.Schema;

#pragma warning disable CS0618 // System.Data.OracleClient is deprecated but is the framework's Oracle provider

namespace Data.DataStores.Implementations
{
	public class OracleDataStore : SqlDataStore
	{
		private readonly string _connectionString;

		public OracleDataStore(string server, int? port, string database, string filename, string user, string password)
		{
			string dataSource = "//" + server + (port == null ? "" : ":" + port) + "/" + database;
			if (!string.IsNullOrEmpty(filename))
			{
				Environment.SetEnvironmentVariable("TNS_ADMIN", Path.GetDirectoryName(Path.GetFullPath(filename)));
				dataSource = database;
			}
			_connectionString = new OracleConnectionStringBuilder { DataSource = dataSource, UserID = user, Password = password }.ConnectionString;
		}

		protected override DbConnection CreateConnection() => new OracleConnection(_connectionString);

		/// <summary>Oracle has no last row id for a session: InsertRow gives null.</summary>
		protected override string LastInsertIdSql => "SELECT NULL FROM DUAL";

		protected override string ParameterMarker(int index) => ":p" + index;

		protected override string Page(string select, Selection selection, bool ordered) => Dialect.OffsetFetch(select, selection, ordered);

		protected override string ConditionValue(string condition) => "CASE WHEN " + condition + " THEN 1 ELSE 0 END";

		protected override IEnumerable<TableInfo> ReadTables(SqlQuery query) =>
			query("SELECT TABLE_NAME FROM USER_TABLES ORDER BY TABLE_NAME").Rows.Cast<DataRow>().Select(row => new TableInfo((string)row[0]));

		protected override TableSchema ReadTableSchema(SqlQuery query, Identifier table)
		{
			var values = table.Parts.Count > 1 ? new object[] { table.Name, table.ParentName } : new object[] { table.Name };
			string owner = table.Parts.Count > 1 ? ":p1" : "USER";
			var columns = query("SELECT COLUMN_NAME, CASE WHEN DATA_TYPE = 'NUMBER' AND DATA_SCALE = 0 THEN 'INTEGER' ELSE DATA_TYPE END, DATA_DEFAULT " +
				"FROM ALL_TAB_COLUMNS WHERE TABLE_NAME = :p0 AND OWNER = " + owner + " ORDER BY COLUMN_ID", values);
			var keys = query("SELECT c.CONSTRAINT_NAME, c.COLUMN_NAME FROM ALL_CONS_COLUMNS c JOIN ALL_CONSTRAINTS k ON k.OWNER = c.OWNER AND " +
				"k.CONSTRAINT_NAME = c.CONSTRAINT_NAME WHERE k.CONSTRAINT_TYPE IN ('U', 'P') AND k.TABLE_NAME = :p0 AND k.OWNER = " + owner, values);
			return Dialect.Schema(table, Dialect.Rows(columns), Dialect.Rows(keys));
		}

		protected override DataStoreException Translate(DbException exception)
		{
			var error = DataStoreError.OtherError;
			switch ((exception as OracleException)?.Code)
			{
				case 1017:
					error = DataStoreError.LoginFailed;
					break;
				case 1031:
					error = DataStoreError.AccessDenied;
					break;
				case 12154:
				case 12514:
				case 12541:
					error = DataStoreError.NotConnectedToDataStore;
					break;
				case 1013:
					error = DataStoreError.DatabaseTimeout;
					break;
				case 1:
					error = DataStoreError.UniqueConstraintViolation;
					break;
				case 1400:
					error = DataStoreError.NotNullConstraintViolation;
					break;
				case 2291:
				case 2292:
					error = DataStoreError.ForeignKeyConstraintViolation;
					break;
				case 2290:
					error = DataStoreError.CheckConstraintViolation;
					break;
			}
			return new DataStoreException(error, exception.Message, exception);
		}
	}
}
