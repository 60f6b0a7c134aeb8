// Stand-in for the maker's Data library: a MySQL or MariaDB database (MySqlConnector), for Connect data sources.
using System.Data.Common;
using MySqlConnector;

namespace Data.DataStores.Implementations
{
	/// <summary>
	/// Connects through MySqlConnector, using port 3306 when none is given. Names are quoted in
	/// backticks with inner ones doubled, and rows are paged with LIMIT/OFFSET. A last insert id of
	/// 0 reads as null. Known MySqlException codes map to a DataStoreError, and others map to
	/// OtherError.
	/// </summary>
	public class MySQLDataStore : InformationSchemaDataStore
	{
		private readonly string _connectionString;

		public MySQLDataStore(string server, int? port, string database, string user, string password)
		{
			_connectionString = new MySqlConnectionStringBuilder
			{
				Server = server,
				Port = (uint)(port ?? 3306),
				Database = database,
				UserID = user,
				Password = password
			}.ConnectionString;
		}

		protected override DbConnection CreateConnection() => new MySqlConnection(_connectionString);

		protected override string LastInsertIdSql => "SELECT NULLIF(LAST_INSERT_ID(), 0)";

		protected override string DatabaseSql => "DATABASE()";

		protected override string Quote(string name) => "`" + name.Replace("`", "``") + "`";

		protected override string Page(string select, Querying.Selection selection, bool ordered) =>
			select + " LIMIT " + selection.Count + " OFFSET " + selection.Offset;

		protected override DataStoreException Translate(DbException exception)
		{
			var error = DataStoreError.OtherError;
			switch ((exception as MySqlException)?.ErrorCode)
			{
				case MySqlErrorCode.AccessDenied:
					error = DataStoreError.LoginFailed;
					break;
				case MySqlErrorCode.DatabaseAccessDenied:
				case MySqlErrorCode.TableAccessDenied:
					error = DataStoreError.AccessDenied;
					break;
				case MySqlErrorCode.UnknownDatabase:
					error = DataStoreError.DatabaseDoesNotExist;
					break;
				case MySqlErrorCode.UnableToConnectToHost:
					error = DataStoreError.NotConnectedToDataStore;
					break;
				case MySqlErrorCode.CommandTimeoutExpired:
				case MySqlErrorCode.LockWaitTimeout:
					error = DataStoreError.DatabaseTimeout;
					break;
				case MySqlErrorCode.DuplicateKeyEntry:
					error = DataStoreError.UniqueConstraintViolation;
					break;
				case MySqlErrorCode.ColumnCannotBeNull:
					error = DataStoreError.NotNullConstraintViolation;
					break;
				case MySqlErrorCode.NoReferencedRow2:
				case MySqlErrorCode.RowIsReferenced2:
					error = DataStoreError.ForeignKeyConstraintViolation;
					break;
			}
			return new DataStoreException(error, exception.Message, exception);
		}
	}
}
