using System.Collections.Generic;
using System.Linq;

namespace BadgeMaker.Configuration
{
	/// <summary>
	/// A database and its configured tables. Data source configurations are equal if their references are equal.
	/// </summary>
	public class DataSourceConfiguration
	{
		public DataSourceConfiguration(long id, DatabaseType databaseType, IEnumerable<TableConfiguration> tables)
		{
			ID = id;
			DatabaseType = databaseType;
			Tables = tables.ToArray();

			foreach (var table in Tables)
			{
				table.DataSource = this;
			}
		}

		public long ID { get; internal set; }
		public DatabaseType DatabaseType { get; set; }
		public string Server { get; set; }
		public int? Port { get; set; }
		public string Filename { get; set; }
		public string DatabaseName { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }

		/// <summary>
		/// Raw ODBC connection string.
		/// </summary>
		public string ConnectionString { get; set; }

		public IEnumerable<TableConfiguration> Tables { get; }
	}
}
