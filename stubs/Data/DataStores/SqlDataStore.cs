// Stand-in for the maker's Data library: the SQL store that every ADO.NET data store derives from. It renders the
// commands and the query model to parameterised SQL, runs them on its own connection or a transaction's, and reads
// results into DataTables typed by column. A derived store supplies the connection, the identifier quoting, paging,
// the few dialect functions and the schema queries.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;
using Data.DataStores.Schema;

namespace Data.DataStores
{
	public abstract class SqlDataStore : IDataStore
	{
		/// <summary>Runs a query with positional values on the current connection (and transaction).</summary>
		public delegate DataTable SqlQuery(string sql, params object[] values);

		/// <summary>A new, closed connection to the database.</summary>
		protected abstract DbConnection CreateConnection();

		/// <summary>The query that returns the row id of the last row inserted on the connection.</summary>
		protected abstract string LastInsertIdSql { get; }

		protected abstract IEnumerable<TableInfo> ReadTables(SqlQuery query);

		/// <summary>The table's columns in physical order.</summary>
		protected abstract TableSchema ReadTableSchema(SqlQuery query, Identifier table);

		/// <summary>Quotes one part of a name.</summary>
		protected virtual string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

		protected virtual string ParameterMarker(int index) => "@p" + index;

		/// <summary>Limits a complete SELECT statement (which has an ORDER BY when ordered) to a selection.</summary>
		protected virtual string Page(string select, Selection selection, bool ordered) =>
			select + " LIMIT " + selection.Count + " OFFSET " + selection.Offset;

		/// <summary>"INSERT" or "UPDATE" with the failure clause, where the dialect has one.</summary>
		protected virtual string Verb(string verb, FailureClause failureClause) => verb;

		/// <summary>Operator.Now, the two-operand Operator.Max, Operator.Coalesce and Operator.FormatDate.</summary>
		protected virtual string Function(Operator op, IList<string> args)
		{
			switch (op)
			{
				case Operator.Now:
					return "CURRENT_TIMESTAMP";
				case Operator.Max:
					return "GREATEST(" + string.Join(", ", args) + ")";
				case Operator.Coalesce:
					return "COALESCE(" + string.Join(", ", args) + ")";
				default:
					throw new NotSupportedException(op + " is not supported by " + GetType().Name + ".");
			}
		}

		/// <summary>A condition used as a result column; dialects without boolean values wrap it in CASE.</summary>
		protected virtual string ConditionValue(string condition) => condition;

		protected virtual string TypeName(ColumnDataType type)
		{
			switch (type)
			{
				case ColumnDataType.Binary:
					return "BLOB";
				default:
					return type.ToString().ToUpperInvariant();
			}
		}

		/// <summary>The value bound for an operand: enums by name, Guids as text.</summary>
		protected virtual object ToDbValue(object value)
		{
			if (value == null)
				return DBNull.Value;
			if (value is Enum || value is Guid)
				return value.ToString();
			return value;
		}

		protected virtual DataStoreException Translate(DbException exception) =>
			new DataStoreException(DataStoreError.OtherError, exception.Message, exception);

		/// <summary>Called on each connection right after it opens.</summary>
		protected virtual void Prepare(DbConnection connection)
		{
		}

		/// <summary>The .NET type of a result column.</summary>
		protected virtual Type ColumnType(DbDataReader reader, int index) => reader.GetFieldType(index);

		/// <summary>A non-null value of a result column, as the column's type.</summary>
		protected virtual object ReadValue(DbDataReader reader, int index, Type type)
		{
			object value = reader.GetValue(index);
			return type == typeof(object) || type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		protected ColumnDataType DataTypeOf(string typeName) =>
			((ColumnDataType[])Enum.GetValues(typeof(ColumnDataType)))
				.Where(type => string.Equals(TypeName(type), typeName, StringComparison.OrdinalIgnoreCase))
				.DefaultIfEmpty(ColumnDataType.Text).First();

		public virtual void TestConnection() => Run(session => 0);

		public IEnumerable<TableInfo> GetTables() => Run(session => ReadTables(session.Query).ToList());

		public TableSchema GetTableSchema(Identifier tableName) => Run(session => ReadTableSchema(session.Query, tableName));

		public DataTable SelectData(SelectDataCommand command) => Run(session => Select(session, command));

		public long InsertData(InsertDataCommand command) => Run(session => Insert(session, command));

		public long InsertData(InsertDataFromSelectCommand command) => Run(session => Insert(session, command));

		public long? InsertRow(InsertDataCommand command) => Run(session => InsertRow(session, command));

		public long UpdateData(UpdateDataCommand command) => Run(session => Update(session, command));

		public long DeleteData(DeleteDataCommand command) => Run(session => Delete(session, command));

		public void CreateTable(CreateTableCommand command) => Run(session => session.Execute(CreateTableSql(command.Table, command.Table.Name)));

		public void AlterTable(AlterTableCommand command) => Run(session => Alter(session, command));

		public void RenameTable(RenameTableCommand command) => Run(session => session.Execute(RenameSql(command.OldName, command.NewName)));

		public void CreateTrigger(CreateTriggerCommand command) => Run(session => session.Execute(TriggerSql(command.Trigger)));

		public IDataStoreTransaction BeginTransaction()
		{
			var session = Open();
			try
			{
				session.Transaction = session.Connection.BeginTransaction();
				return new Transaction(this, session, null);
			}
			catch (DbException ex)
			{
				session.Connection.Dispose();
				throw Translate(ex);
			}
		}

		private Session Open()
		{
			var connection = CreateConnection();
			try
			{
				connection.Open();
				Prepare(connection);
				return new Session(this, connection);
			}
			catch (DbException ex)
			{
				connection.Dispose();
				throw Translate(ex);
			}
		}

		private T Run<T>(Func<Session, T> action)
		{
			using (var session = Open())
			{
				return session.Guard(action);
			}
		}

		#region Statements

		private DataTable Select(Session session, SelectDataCommand command)
		{
			var args = new List<object>();
			return session.Query(SelectSql(command, args), args.ToArray());
		}

		private long Insert(Session session, InsertDataCommand command)
		{
			var rows = command.ValueExpressionRows.ToList();
			if (rows.Count == 0)
				return 0;
			var args = new List<object>();
			string sql = Verb("INSERT", command.FailureClause) + " INTO " + Render(command.Into, args) + " (" + string.Join(", ", command.ColumnNames.Select(Quote)) +
				") VALUES " + string.Join(", ", rows.Select(row => "(" + string.Join(", ", row.Select(value => Render(value, args))) + ")"));
			return session.Execute(sql, args.ToArray());
		}

		private long Insert(Session session, InsertDataFromSelectCommand command)
		{
			var args = new List<object>();
			string sql = "INSERT INTO " + Render(command.Into, args) + " (" + string.Join(", ", command.Columns.Select(Quote)) + ") " + SelectSql(command.Select, args);
			return session.Execute(sql, args.ToArray());
		}

		private long? InsertRow(Session session, InsertDataCommand command)
		{
			if (Insert(session, command) == 0)
				return null;
			var id = session.Query(LastInsertIdSql).Rows[0][0];
			return id is DBNull ? (long?)null : Convert.ToInt64(id, CultureInfo.InvariantCulture);
		}

		private long Update(Session session, UpdateDataCommand command)
		{
			var args = new List<object>();
			return session.Execute(UpdateSql(command, args), args.ToArray());
		}

		private long Delete(Session session, DeleteDataCommand command)
		{
			var args = new List<object>();
			return session.Execute("DELETE FROM " + Render(command.Table, args) + Where(command.Where, args), args.ToArray());
		}

		private int Alter(Session session, AlterTableCommand command)
		{
			Identifier table = command.Table.Name;
			var temporary = new Identifier(table.Parts.Take(table.Parts.Count - 1).Concat(new[] { table.Name + "_rebuild" }));
			var oldColumns = new HashSet<string>(ReadTableSchema(session.Query, table).Columns.Select(column => column.ColumnName));
			var newColumns = new HashSet<string>(command.Table.Columns.Select(column => column.ColumnName));
			var mapping = command.ColumnMapping.Where(map => oldColumns.Contains(map.Key) && newColumns.Contains(map.Value)).ToList();

			session.Execute(CreateTableSql(command.Table, temporary));
			session.Execute("INSERT INTO " + Render(temporary, null) + " (" + string.Join(", ", mapping.Select(map => Quote(map.Value))) + ") SELECT " +
				string.Join(", ", mapping.Select(map => Quote(map.Key))) + " FROM " + Render(table, null));
			session.Execute("DROP TABLE " + Render(table, null));
			return session.Execute(RenameSql(temporary, table.Name));
		}

		#endregion

		#region Rendering

		private string SelectSql(SelectDataCommand command, List<object> args)
		{
			var columns = command.Columns?.ToList();
			var sql = new StringBuilder(command.Distinct ? "SELECT DISTINCT " : "SELECT ");
			sql.Append(columns == null || columns.Count == 0 ? "*" : string.Join(", ", columns.Select(column => ResultColumn(column, args))));
			sql.Append(" FROM ").Append(Render(command.From, args));
			foreach (var join in command.Joins ?? Enumerable.Empty<JoinClause>())
			{
				sql.Append(join.Type == JoinType.Left ? " LEFT JOIN " : " INNER JOIN ").Append(Render(join.Table, args)).Append(" ON ").Append(Render(join.On, args));
			}
			sql.Append(Where(command.Filter, args));
			if (command.Grouping != null)
			{
				sql.Append(" GROUP BY ").Append(Render(command.Grouping.GroupBy, args));
				if (command.Grouping.Having != null)
					sql.Append(" HAVING ").Append(Render(command.Grouping.Having, args));
			}
			var term = command.Order?.Term;
			if (term != null)
				sql.Append(" ORDER BY ").Append(Render(term.Expression, args)).Append(term.Direction == OrderDirection.Descending ? " DESC" : " ASC");
			return command.Selection != null ? Page(sql.ToString(), command.Selection, term != null) : sql.ToString();
		}

		private string ResultColumn(object column, List<object> args)
		{
			switch (column)
			{
				case ExpressionAlias alias:
					string value = Render(alias.Expression, args);
					return (alias.Expression is Operation operation && IsCondition(operation.Operator) ? ConditionValue(value) : value) + " AS " + Quote(alias.Alias);
				case Identifier identifier:
					return Render(identifier, args) + (identifier.Parts.Count > 1 ? " AS " + Quote(identifier.Name) : "");
				default:
					return Quote(column.ToString());
			}
		}

		private string UpdateSql(UpdateDataCommand command, List<object> args) =>
			Verb("UPDATE", command.FailureClause) + " " + Render(command.Table, args) + " SET " +
			string.Join(", ", command.Values.Select(pair => Quote(pair.Key) + " = " + Render(pair.Value, args))) + Where(command.Filter, args);

		private string Where(Expression filter, List<object> args) => filter == null ? "" : " WHERE " + Render(filter, args);

		/// <summary>The type and constraints of an auto-increment primary key that never reuses a deleted row's ID; null where the dialect has none.</summary>
		protected virtual string AutoIncrementKey => null;

		private string CreateTableSql(TableDefinition table, Identifier name)
		{
			Func<ColumnDefinition, bool> isAutoIncrementKey = column => AutoIncrementKey != null && column.IsAutoIncrement && column.ColumnName == table.PrimaryKeyColumn;
			var parts = table.Columns.Select(column => Quote(column.ColumnName) + " " + (isAutoIncrementKey(column) ? AutoIncrementKey : TypeName(column.DataType) + (column.IsRequired ? " NOT NULL" : "") +
				(column.IsUnique ? " UNIQUE" : "") + (column.DefaultValue != null ? " DEFAULT " + Literal(column.DefaultValue) : ""))).ToList();
			if (table.PrimaryKeyColumn != null && !table.Columns.Any(isAutoIncrementKey))
				parts.Add("CONSTRAINT " + Quote(table.PrimaryKeyName) + " PRIMARY KEY (" + Quote(table.PrimaryKeyColumn) + ")");
			return "CREATE TABLE " + Render(name, null) + " (" + string.Join(", ", parts) + ")";
		}

		private string RenameSql(Identifier table, string newName) => "ALTER TABLE " + Render(table, null) + " RENAME TO " + Quote(newName);

		private string TriggerSql(TriggerDefinition trigger) =>
			"CREATE TRIGGER IF NOT EXISTS " + Quote(trigger.Name) + " " + trigger.Activation.ToString().ToUpperInvariant() + " " +
			trigger.Condition.ToString().ToUpperInvariant() + " ON " + Quote(trigger.TableName) + " FOR EACH ROW BEGIN " +
			string.Concat(trigger.Statements.Cast<UpdateDataCommand>().Select(statement => UpdateSql(statement, null) + "; ")) + "END";

		private static bool IsCondition(Operator op) => op <= Operator.BeginsWith;

		/// <summary>Renders an operand: Expressions as SQL, anything else as a parameter, or as a literal when args is null.</summary>
		private string Render(object operand, List<object> args)
		{
			switch (operand)
			{
				case Identifier identifier:
					return string.Join(".", identifier.Parts.Select(Quote));
				case TriggerIdentifier trigger:
					return trigger.Type.ToString().ToUpperInvariant() + "." + Quote(trigger.Column);
				case Operation operation:
					return Render(operation, args);
				case null:
				case DBNull _:
					return "NULL";
			}
			if (args == null)
				return Literal(operand);
			args.Add(operand);
			return ParameterMarker(args.Count - 1);
		}

		private string Render(Operation operation, List<object> args)
		{
			var operands = operation.Operands;
			Func<int, string> at = index => Render(operands[index], args);
			switch (operation.Operator)
			{
				case Operator.Equal:
				case Operator.NotEqual:
					string not = operation.Operator == Operator.NotEqual ? "NOT " : "";
					if (operands[1] == null || operands[1] is DBNull)
						return "(" + at(0) + " IS " + not + "NULL)";
					return "(" + at(0) + (not == "" ? " = " : " <> ") + at(1) + ")";
				case Operator.GreaterThan:
					return "(" + at(0) + " > " + at(1) + ")";
				case Operator.LessThanOrEqual:
					return "(" + at(0) + " <= " + at(1) + ")";
				case Operator.Between:
					return "(" + at(0) + " BETWEEN " + at(1) + " AND " + at(2) + ")";
				case Operator.In:
					return operands.Count == 1 ? "(1 = 0)" : "(" + at(0) + " IN (" + string.Join(", ", operands.Skip(1).Select(value => Render(value, args))) + "))";
				case Operator.And:
				case Operator.Or:
					if (operands.Count == 0)
						return operation.Operator == Operator.And ? "(1 = 1)" : "(1 = 0)";
					return "(" + string.Join(operation.Operator == Operator.And ? " AND " : " OR ", operands.Select(value => Render(value, args))) + ")";
				case Operator.IsNull:
					return "(" + at(0) + " IS NULL)";
				case Operator.IsNotNull:
					return "(" + at(0) + " IS NOT NULL)";
				case Operator.BeginsWith:
					string pattern = ((string)operands[1]).Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%";
					return "(" + at(0) + " LIKE " + Render(pattern, args) + " ESCAPE '!')";
				case Operator.Count:
					return "COUNT(" + (operands.Count == 0 ? "*" : at(0)) + ")";
				case Operator.Max when operands.Count == 1:
					return "MAX(" + at(0) + ")";
				case Operator.Add:
					return "(" + at(0) + " + " + at(1) + ")";
				default:
					return Function(operation.Operator, operands.Select(value => Render(value, args)).ToList());
			}
		}

		/// <summary>A value written into SQL text (defaults, trigger bodies).</summary>
		protected string Literal(object value)
		{
			value = ToDbValue(value);
			switch (value)
			{
				case DBNull _:
					return "NULL";
				case bool flag:
					return flag ? "1" : "0";
				case string text:
					return "'" + text.Replace("'", "''") + "'";
				case DateTime time:
					return "'" + time.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
				case IFormattable number:
					return number.ToString(null, CultureInfo.InvariantCulture);
				default:
					throw new NotSupportedException("Cannot write a " + value.GetType().Name + " into SQL.");
			}
		}

		#endregion

		private sealed class Session : IDisposable
		{
			private readonly SqlDataStore _store;

			public Session(SqlDataStore store, DbConnection connection)
			{
				_store = store;
				Connection = connection;
			}

			public DbConnection Connection { get; }

			public DbTransaction Transaction { get; set; }

			public T Guard<T>(Func<Session, T> action)
			{
				try
				{
					return action(this);
				}
				catch (DbException ex)
				{
					throw _store.Translate(ex);
				}
			}

			private DbCommand Command(string sql, object[] values)
			{
				var command = Connection.CreateCommand();
				command.Transaction = Transaction;
				command.CommandText = sql;
				for (int i = 0; i < values.Length; i++)
				{
					var parameter = command.CreateParameter();
					parameter.ParameterName = _store.ParameterMarker(i);
					parameter.Value = _store.ToDbValue(values[i]);
					command.Parameters.Add(parameter);
				}
				return command;
			}

			public int Execute(string sql, params object[] values)
			{
				using (var command = Command(sql, values))
				{
					return command.ExecuteNonQuery();
				}
			}

			public DataTable Query(string sql, params object[] values)
			{
				var table = new DataTable();
				using (var command = Command(sql, values))
				using (var reader = command.ExecuteReader())
				{
					for (int i = 0; i < reader.FieldCount; i++)
					{
						string name = reader.GetName(i);
						for (int n = 1; table.Columns.Contains(name); n++)
							name = reader.GetName(i) + n;
						table.Columns.Add(name, _store.ColumnType(reader, i));
					}
					var row = new object[reader.FieldCount];
					while (reader.Read())
					{
						for (int i = 0; i < row.Length; i++)
							row[i] = reader.IsDBNull(i) ? DBNull.Value : _store.ReadValue(reader, i, table.Columns[i].DataType);
						table.Rows.Add(row);
					}
				}
				return table;
			}

			public void Dispose()
			{
				Transaction?.Dispose();
				Connection.Dispose();
			}
		}

		private sealed class Transaction : IDataStoreTransaction
		{
			private readonly SqlDataStore _store;
			private readonly Session _session;
			private readonly string _savepoint;
			private int _savepoints;
			private bool _done;

			public Transaction(SqlDataStore store, Session session, string savepoint)
			{
				_store = store;
				_session = session;
				_savepoint = savepoint;
			}

			private T Run<T>(Func<Session, T> action) => _session.Guard(action);

			public void TestConnection() => Run(session => 0);

			public IEnumerable<TableInfo> GetTables() => Run(session => _store.ReadTables(session.Query).ToList());

			public TableSchema GetTableSchema(Identifier tableName) => Run(session => _store.ReadTableSchema(session.Query, tableName));

			public DataTable SelectData(SelectDataCommand command) => Run(session => _store.Select(session, command));

			public long InsertData(InsertDataCommand command) => Run(session => _store.Insert(session, command));

			public long InsertData(InsertDataFromSelectCommand command) => Run(session => _store.Insert(session, command));

			public long? InsertRow(InsertDataCommand command) => Run(session => _store.InsertRow(session, command));

			public long UpdateData(UpdateDataCommand command) => Run(session => _store.Update(session, command));

			public long DeleteData(DeleteDataCommand command) => Run(session => _store.Delete(session, command));

			public void CreateTable(CreateTableCommand command) => Run(session => session.Execute(_store.CreateTableSql(command.Table, command.Table.Name)));

			public void AlterTable(AlterTableCommand command) => Run(session => _store.Alter(session, command));

			public void RenameTable(RenameTableCommand command) => Run(session => session.Execute(_store.RenameSql(command.OldName, command.NewName)));

			public void CreateTrigger(CreateTriggerCommand command) => Run(session => session.Execute(_store.TriggerSql(command.Trigger)));

			public IDataStoreTransaction BeginTransaction()
			{
				string savepoint = (_savepoint ?? "savepoint") + "_" + ++_savepoints;
				Run(session => session.Execute("SAVEPOINT " + savepoint));
				return new Transaction(_store, _session, savepoint);
			}

			public void Commit()
			{
				Run(session =>
				{
					if (_savepoint != null)
						session.Execute("RELEASE SAVEPOINT " + _savepoint);
					else
						session.Transaction.Commit();
					return 0;
				});
				_done = true;
			}

			public void Dispose()
			{
				if (_savepoint == null)
				{
					_session.Dispose();
				}
				else if (!_done)
				{
					_done = true;
					Run(session => session.Execute("ROLLBACK TO SAVEPOINT " + _savepoint) + session.Execute("RELEASE SAVEPOINT " + _savepoint));
				}
			}
		}
	}
}
