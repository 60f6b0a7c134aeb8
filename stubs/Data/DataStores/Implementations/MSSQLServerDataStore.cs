// Stand-in for the maker's Data library: a Microsoft SQL Server database (System.Data.SqlClient), for Connect data
// sources. Without a user name it logs in with the Windows account.
using System.Data.Common;
using System.Data.SqlClient;

namespace Data.DataStores.Implementations
{
	/// <summary>
	/// Connects to SQL Server on the server, or on "server,port" when a port is given, with
	/// integrated security when no user is given. Names are quoted in brackets with "]" doubled.
	/// Known SqlException numbers map to a DataStoreError, and anything else maps to OtherError.
	/// </summary>
	public class MSSQLServerDataStore : InformationSchemaDataStore
	{
		private readonly string _connectionString;

		public MSSQLServerDataStore(string server, int? port, string database, string user, string password)
		{
			var builder = new SqlConnectionStringBuilder { DataSource = port == null ? server : server + "," + port, InitialCatalog = database };
			if (string.IsNullOrEmpty(user))
			{
				builder.IntegratedSecurity = true;
			}
			else
			{
				builder.UserID = user;
				builder.Password = password;
			}
			_connectionString = builder.ConnectionString;
		}

		protected override DbConnection CreateConnection() => new SqlConnection(_connectionString);

		protected override string LastInsertIdSql => "SELECT @@IDENTITY";

		protected override string DatabaseSql => "DB_NAME()";

		protected override string Quote(string name) => "[" + name.Replace("]", "]]") + "]";

		protected override string ConditionValue(string condition) => "CASE WHEN " + condition + " THEN 1 ELSE 0 END";

		protected override DataStoreException Translate(DbException exception)
		{
			var error = DataStoreError.OtherError;
			switch ((exception as SqlException)?.Number)
			{
				case 18456:
					error = DataStoreError.LoginFailed;
					break;
				case 229:
				case 230:
					error = DataStoreError.AccessDenied;
					break;
				case 4060:
					error = DataStoreError.DatabaseDoesNotExist;
					break;
				case 2:
				case 53:
					error = DataStoreError.NotConnectedToDataStore;
					break;
				case -2:
					error = DataStoreError.DatabaseTimeout;
					break;
				case 2601:
				case 2627:
					error = DataStoreError.UniqueConstraintViolation;
					break;
				case 515:
					error = DataStoreError.NotNullConstraintViolation;
					break;
				case 547:
					error = exception.Message.Contains("FOREIGN KEY") ? DataStoreError.ForeignKeyConstraintViolation : DataStoreError.CheckConstraintViolation;
					break;
			}
			return new DataStoreException(error, exception.Message, exception);
		}
	}
}
