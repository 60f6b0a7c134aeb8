/*
 * Runs the local Connect environment against a live MariaDB test database, the registry and a
 * scratch temp folder. TestDatabase turns the BM_DB_* variables, or built-in defaults, into MySQL
 * and ODBC data-source configurations. It also runs raw SQL over a fresh MySqlConnector connection
 * on each call, which the tests use to create and drop freshly named tables. Each test creates
 * what it reads (a table, registry values or files) and removes it in a finally block, so a failed
 * assertion still leaves the database, registry and disk as they were.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BadgeMaker.Configuration;
using BadgeMaker.Connect;
using Data.DataStores;
using Data.DataStores.Querying;
using Microsoft.Win32;
using MySqlConnector;
using Xunit;

namespace BadgeMaker.Tests
{
	/// <summary>The MariaDB test database that .ci/run starts; BM_DB_* variables override this machine's defaults.</summary>
	public static class TestDatabase
	{
		/// <summary>
		/// Each property rereads its variable on every access rather than caching it.
		/// </summary>
		public static string Host => Environment.GetEnvironmentVariable("BM_DB_HOST") ?? "127.0.0.1";
		/// <summary>
		/// int.Parse throws a FormatException if BM_DB_PORT is set but is not a number.
		/// </summary>
		public static int Port => int.Parse(Environment.GetEnvironmentVariable("BM_DB_PORT") ?? "3306");
		public static string User => Environment.GetEnvironmentVariable("BM_DB_USER") ?? "badgemaker";
		public static string Password => Environment.GetEnvironmentVariable("BM_DB_PASSWORD") ?? "badgemaker";
		public static string Name => Environment.GetEnvironmentVariable("BM_DB_NAME") ?? "badgemaker_test";
		public const string OdbcDataSourceName = "BadgeMakerTest";

		/// <summary>
		/// A null password falls back to Password, so a test passes "wrong" only to force a failed
		/// login; with no tables given, params makes the table list an empty array.
		/// </summary>
		public static DataSourceConfiguration MySql(string password = null, params TableConfiguration[] tables)
		{
			return new DataSourceConfiguration(0, DatabaseType.MySQL, tables) { Server = Host, Port = Port, DatabaseName = Name, Username = User, Password = password ?? Password };
		}

		public static DataSourceConfiguration Odbc(string password = null)
		{
			// The doubled braces are interpolation escapes that put the literal {MariaDB Unicode}
			// driver name into the ODBC connection string.
			return new DataSourceConfiguration(0, DatabaseType.ODBC, new TableConfiguration[0])
			{
				ConnectionString = $"Driver={{MariaDB Unicode}};Server={Host};Port={Port};Database={Name};UID={User};PWD={password ?? Password}"
			};
		}

		/// <summary>Makes a table of a fresh name from "(columns)" and answers its name.</summary>
		public static string CreateTable(string columns)
		{
			// GUID format "N" is 32 hex digits with no hyphens; keeping 12 of them and prefixing
			// "t" gives a 13-character name that starts with a letter, so SQL needs no quoting for
			// it.
			var name = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
			Execute($"CREATE TABLE {name} {columns}");
			return name;
		}

		/// <summary>
		/// Each call opens and closes its own connection with the default credentials, whatever
		/// password a data-source configuration was built with.
		/// </summary>
		public static void Execute(string sql)
		{
			using (var connection = new MySqlConnection(new MySqlConnectionStringBuilder { Server = Host, Port = (uint)Port, Database = Name, UserID = User, Password = Password }.ConnectionString))
			{
				connection.Open();
				using (var command = new MySqlCommand(sql, connection))
				{
					command.ExecuteNonQuery();
				}
			}
		}
	}

	public class ConnectEnvironmentTests
	{
		/// <summary>
		/// xUnit builds a new test-class instance for every test, so each test gets its own
		/// environment and logger.
		/// </summary>
		private readonly IConnectEnvironment _environment = new LocalConnectEnvironment(new TestLogger());

		[Fact]
		public async Task EnvironmentReadsTablesAndSchemaThroughMySqlAndOdbc()
		{
			// badge is declared UNIQUE and name is not, which the IsUnique assertions below rely
			// on.
			var table = TestDatabase.CreateTable("(id INT PRIMARY KEY, badge VARCHAR(20) UNIQUE, name VARCHAR(50))");
			try
			{
				// The same table must be found, with its columns in declaration order, through
				// both the MySQL and the ODBC route.
				foreach (var dataSource in new[] { TestDatabase.MySql(), TestDatabase.Odbc() })
				{
					await _environment.TestDatabaseConnectionAsync(dataSource);
					Assert.Contains(table, (await _environment.GetTablesAsync(dataSource)).Select(info => info.TableName.Name));
					var schema = await _environment.GetTableSchemaAsync(dataSource, new Identifier(table));
					Assert.Equal(new[] { "id", "badge", "name" }, schema.Columns.Select(column => column.ColumnName));
					Assert.True(schema.Columns.Single(column => column.ColumnName == "badge").IsUnique);
					Assert.False(schema.Columns.Single(column => column.ColumnName == "name").IsUnique);
				}
			}
			finally
			{
				TestDatabase.Execute("DROP TABLE " + table);
			}
		}

		[Fact]
		public async Task WrongPasswordFailsTheConnectionTest()
		{
			// Only the MySQL path is checked for the LoginFailed code; for ODBC, any
			// DataStoreException passes.
			var mySqlError = await Assert.ThrowsAsync<DataStoreException>(() => _environment.TestDatabaseConnectionAsync(TestDatabase.MySql("wrong")));
			Assert.Equal(DataStoreError.LoginFailed, mySqlError.Error);
			await Assert.ThrowsAsync<DataStoreException>(() => _environment.TestDatabaseConnectionAsync(TestDatabase.Odbc("wrong")));
		}

		[Fact]
		public async Task EnvironmentListsOdbcDataSourcesAndDrivers()
		{
			Assert.Contains(TestDatabase.OdbcDataSourceName, await _environment.GetODBCDataSourceNamesAsync());
			// The drivers are read from the registry (under Mono its emulation, which .ci/run keeps in a scratch folder), in both views.
			using (var drivers = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers"))
			{
				// A driver whose value is "Installed" must be listed, and any other value, such as
				// "Not installed", must keep it out.
				drivers.SetValue("BadgeMaker Test Driver", "Installed");
				drivers.SetValue("BadgeMaker Removed Driver", "Not installed");
				try
				{
					var names = await _environment.GetODBCDriverNamesAsync();
					// Assert.Single with an expected value requires exactly one match, so the name
					// must not come back twice from the two views.
					Assert.Single(names, "BadgeMaker Test Driver");
					Assert.DoesNotContain("BadgeMaker Removed Driver", names);
				}
				finally
				{
					drivers.DeleteValue("BadgeMaker Test Driver");
					drivers.DeleteValue("BadgeMaker Removed Driver");
				}
			}
		}

		[Fact]
		public async Task EnvironmentListsFileSystemRootsFoldersAndFiles()
		{
			// The GUID in the folder name keeps this run apart from other runs and from any
			// leftover folders.
			var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bm_" + Guid.NewGuid().ToString("N"))).FullName;
			Directory.CreateDirectory(Path.Combine(folder, "photos"));
			// WriteAllText writes UTF-8 without a byte-order mark, so "png" is 3 bytes and "b" is
			// 1, the sizes checked below.
			File.WriteAllText(Path.Combine(folder, "a.png"), "png");
			File.WriteAllText(Path.Combine(folder, "b.txt"), "b");
			try
			{
				Assert.Contains("/", await _environment.GetFileSystemRoots());
				// GetFolders answers bare folder names, not full paths.
				Assert.Equal(new[] { "photos" }, await _environment.GetFolders(folder));
				Assert.Equal(new[] { "a.png 3", "b.txt 1" }, (await _environment.GetFiles(folder)).Select(file => file.FileName + " " + file.FileSize).OrderBy(file => file));
				Assert.Equal(new[] { "b.txt" }, (await _environment.GetFiles(folder, "*.txt")).Select(file => file.FileName));
				// A folder that does not exist yields an empty list rather than an exception.
				Assert.Empty(await _environment.GetFolders(Path.Combine(folder, "missing")));
			}
			finally
			{
				// The recursive delete removes the files and the photos subfolder together.
				Directory.Delete(folder, true);
			}
		}
	}
}
