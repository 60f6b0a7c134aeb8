// Stand-in for the maker's Data library: the local project database, a SQLite file (System.Data.SQLite, which Mono
// maps to the system's libsqlite3). Values come back typed by each column's declared type; Guids are stored as text.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Definitions;
using Data.DataStores.Schema;

namespace Data.DataStores.Implementations
{
	public class SQLiteDataStore : SqlDataStore
	{
		private readonly string _connectionString;

		static SQLiteDataStore()
		{
			SQLiteFunction.RegisterFunction(typeof(FormatDateFunction));
		}

		/// <summary>Opens (and on first use creates) the database file.</summary>
		public SQLiteDataStore(string databaseFile)
		{
			_connectionString = new SQLiteConnectionStringBuilder
			{
				DataSource = databaseFile,
				BinaryGUID = false,
				JournalMode = SQLiteJournalModeEnum.Wal,
				DefaultTimeout = 30,
				Flags = SQLiteConnectionFlags.Default | SQLiteConnectionFlags.NoVerifyTypeAffinity
			}.ConnectionString;
		}

		protected override DbConnection CreateConnection() => new SQLiteConnection(_connectionString);

		protected override string LastInsertIdSql => "SELECT last_insert_rowid()";

		protected override string AutoIncrementKey => "INTEGER PRIMARY KEY AUTOINCREMENT";

		protected override string Verb(string verb, FailureClause failureClause) =>
			failureClause == FailureClause.Undefined ? verb : verb + " OR " + (failureClause == FailureClause.Halt ? "FAIL" : failureClause.ToString().ToUpperInvariant());

		protected override string Function(Operator op, IList<string> args)
		{
			switch (op)
			{
				case Operator.Now:
					return "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')";
				case Operator.Max:
					return "max(" + string.Join(", ", args) + ")";
				case Operator.FormatDate:
					return "format_date(" + string.Join(", ", args) + ")";
				default:
					return base.Function(op, args);
			}
		}

		protected override IEnumerable<TableInfo> ReadTables(SqlQuery query) =>
			query("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name").Rows.Cast<DataRow>()
				.Select(row => new TableInfo((string)row[0]));

		protected override TableSchema ReadTableSchema(SqlQuery query, Identifier table)
		{
			string name = Quote(table.Name);
			var unique = new HashSet<string>(query("PRAGMA index_list(" + name + ")").Rows.Cast<DataRow>()
				.Where(index => Convert.ToInt64(index["unique"]) == 1 && (string)index["origin"] == "u")
				.Select(index => query("PRAGMA index_info(" + Quote((string)index["name"]) + ")"))
				.Where(columns => columns.Rows.Count == 1)
				.Select(columns => (string)columns.Rows[0]["name"]));
			var columnSchemas = query("PRAGMA table_info(" + name + ")").Rows.Cast<DataRow>()
				.Select(column => new ColumnSchema((string)column["name"], DataTypeOf((string)column["type"]), unique.Contains((string)column["name"]),
					column["dflt_value"] is string value ? ParseLiteral(value) : null))
				.ToList();
			if (columnSchemas.Count == 0)
				throw new DataStoreException(DataStoreError.FailureToRetrieveSchema, "No table " + table + ".");
			return new TableSchema(table, columnSchemas);
		}

		private static object ParseLiteral(string literal)
		{
			if (literal.StartsWith("'"))
				return literal.Substring(1, literal.Length - 2).Replace("''", "'");
			if (long.TryParse(literal, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
				return integer;
			if (double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
				return real;
			return literal.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : literal;
		}

		protected override Type ColumnType(DbDataReader reader, int index)
		{
			string declared = reader.GetDataTypeName(index).ToUpperInvariant();
			if (declared.Contains("INT"))
				return typeof(long);
			if (declared.Contains("BOOL"))
				return typeof(bool);
			if (declared.Contains("DATE") || declared.Contains("TIME"))
				return typeof(DateTime);
			if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB"))
				return typeof(double);
			if (declared.Contains("BLOB"))
				return typeof(byte[]);
			if (declared.Contains("CHAR") || declared.Contains("TEXT"))
				return typeof(string);
			return typeof(object);
		}

		protected override object ReadValue(DbDataReader reader, int index, Type type)
		{
			var sqlite = (SQLiteDataReader)reader;
			object value;
			switch (sqlite.GetFieldAffinity(index))
			{
				case TypeAffinity.Int64:
					value = sqlite.GetInt64(index);
					break;
				case TypeAffinity.Double:
					value = sqlite.GetDouble(index);
					break;
				case TypeAffinity.Blob:
					var bytes = new byte[sqlite.GetBytes(index, 0, null, 0, 0)];
					sqlite.GetBytes(index, 0, bytes, 0, bytes.Length);
					value = bytes;
					break;
				default:
					value = sqlite.GetString(index);
					break;
			}
			if (type == typeof(object) || type.IsInstanceOfType(value))
				return value;
			if (type == typeof(DateTime))
				return value is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time) ? (object)time : DBNull.Value;
			if (type == typeof(bool) && value is string flag)
				return flag == "1" || flag.Equals("true", StringComparison.OrdinalIgnoreCase);
			try
			{
				return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
			{
				return DBNull.Value;
			}
		}

		protected override DataStoreException Translate(DbException exception)
		{
			var error = DataStoreError.OtherError;
			if (exception is SQLiteException sqlite)
			{
				switch (sqlite.ResultCode & SQLiteErrorCode.NonExtendedMask)
				{
					case SQLiteErrorCode.Busy:
					case SQLiteErrorCode.Locked:
						error = DataStoreError.DatabaseTimeout;
						break;
					case SQLiteErrorCode.Corrupt:
						error = DataStoreError.DatabaseFileCorrupt;
						break;
					case SQLiteErrorCode.NotADb:
						error = DataStoreError.DatabaseFileNotRecognized;
						break;
					case SQLiteErrorCode.IoErr:
					case SQLiteErrorCode.Full:
						error = DataStoreError.IOError;
						break;
					case SQLiteErrorCode.CantOpen:
						error = DataStoreError.DatabaseDoesNotExist;
						break;
					case SQLiteErrorCode.Perm:
					case SQLiteErrorCode.ReadOnly:
					case SQLiteErrorCode.Auth:
						error = DataStoreError.AccessDenied;
						break;
					case SQLiteErrorCode.Constraint:
						string message = exception.Message;
						error = message.Contains("NOT NULL") ? DataStoreError.NotNullConstraintViolation
							: message.Contains("UNIQUE") ? DataStoreError.UniqueConstraintViolation
							: message.Contains("PRIMARY KEY") ? DataStoreError.PrimaryKeyConstraintViolation
							: message.Contains("FOREIGN KEY") ? DataStoreError.ForeignKeyConstraintViolation
							: DataStoreError.CheckConstraintViolation;
						break;
				}
			}
			return new DataStoreException(error, exception.Message, exception);
		}

		/// <summary>format_date(value, format): a date value rewritten in a .NET date format; other values unchanged.</summary>
		[SQLiteFunction(Name = "format_date", Arguments = 2, FuncType = FunctionType.Scalar)]
		private class FormatDateFunction : SQLiteFunction
		{
			public override object Invoke(object[] args) =>
				args[0] is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)
					? time.ToString((string)args[1], CultureInfo.InvariantCulture)
					: args[0];
		}
	}
}
