// Stand-in for the maker's Data library: a database reached through an ODBC connection string (System.Data.Odbc; on
// Linux through unixODBC), for Connect data sources. The driver names its identifier quote; the schema comes from the
// INFORMATION_SCHEMA views and the connection's database from the ODBC function DATABASE().
using System.Data.Common;
using System.Data.Odbc;

namespace Data.DataStores.Implementations
{
	public class ODBCDataStore : InformationSchemaDataStore
	{
		private readonly string _connectionString;
		private string _quote = "\"";

		public ODBCDataStore(string connectionString)
		{
			_connectionString = connectionString;
		}

		protected override DbConnection CreateConnection() => new OdbcConnection(_connectionString);

		protected override void Prepare(DbConnection connection)
		{
			string quotes = new OdbcCommandBuilder().QuoteIdentifier("", (OdbcConnection)connection);
			if (quotes.Length > 0)
				_quote = quotes.Substring(0, 1);
		}

		protected override string LastInsertIdSql => "SELECT @@IDENTITY";

		protected override string DatabaseSql => "{fn DATABASE()}";

		protected override string Quote(string name) => _quote + name.Replace(_quote, _quote + _quote) + _quote;

		protected override string ParameterMarker(int index) => "?";

		protected override DataStoreException Translate(DbException exception)
		{
			var error = DataStoreError.OtherError;
			var errors = (exception as OdbcException)?.Errors;
			switch (errors?.Count > 0 ? errors[0].SQLState : null)
			{
				case "28000":
					error = DataStoreError.LoginFailed;
					break;
				case "08001":
				case "08S01":
					error = DataStoreError.NotConnectedToDataStore;
					break;
				case "HYT00":
				case "HYT01":
					error = DataStoreError.DatabaseTimeout;
					break;
				case "23000":
					error = DataStoreError.CheckConstraintViolation;
					break;
			}
			return new DataStoreException(error, exception.Message, exception);
		}
	}
}
