// Stand-in for the maker's Data library: what the external database stores share: the schema queries on the SQL
// standard INFORMATION_SCHEMA views (MySQL, SQL Server, most ODBC sources), standard paging, and the mapping of a
// database's own type names and default texts to ColumnDataType and values.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Definitions;
using Data.DataStores.Schema;

namespace Data.DataStores.Implementations
{
	public abstract class InformationSchemaDataStore : SqlDataStore
	{
		/// <summary>SQL for the connection's database; its tables are named by their name alone.</summary>
		protected abstract string DatabaseSql { get; }

		protected override string Page(string select, Selection selection, bool ordered) => Dialect.OffsetFetch(select, selection, ordered);

		protected override IEnumerable<TableInfo> ReadTables(SqlQuery query) =>
			query("SELECT TABLE_SCHEMA, TABLE_NAME, " + DatabaseSql + " FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE = 'BASE TABLE' AND " + InDatabase +
				" ORDER BY TABLE_SCHEMA, TABLE_NAME").Rows.Cast<DataRow>()
				.Select(row => new TableInfo(Equals(row[0], row[2]) ? new Identifier((string)row[1]) : new Identifier((string)row[0], (string)row[1])));

		protected override TableSchema ReadTableSchema(SqlQuery query, Identifier table)
		{
			var values = new List<object>();
			Func<string> where = () =>
			{
				values.Add(table.Name);
				string sql = " WHERE TABLE_NAME = " + ParameterMarker(values.Count - 1) + " AND ";
				if (table.Parts.Count == 1)
					return sql + InDatabase;
				values.Add(table.ParentName);
				return sql + "TABLE_SCHEMA = " + ParameterMarker(values.Count - 1);
			};
			var columns = query("SELECT COLUMN_NAME, DATA_TYPE, COLUMN_DEFAULT FROM INFORMATION_SCHEMA.COLUMNS" + where() + " ORDER BY ORDINAL_POSITION", values.ToArray());
			values.Clear();
			var keys = query("SELECT CONSTRAINT_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE" + where() + " AND CONSTRAINT_NAME IN " +
				"(SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS" + where() + " AND CONSTRAINT_TYPE IN ('UNIQUE', 'PRIMARY KEY'))", values.ToArray());
			return Dialect.Schema(table, Dialect.Rows(columns), Dialect.Rows(keys));
		}

		private string InDatabase => "(TABLE_SCHEMA = " + DatabaseSql + " OR TABLE_CATALOG = " + DatabaseSql + ")";
	}

	internal static class Dialect
	{
		/// <summary>SQL:2008 paging; the first result column orders an unordered select.</summary>
		public static string OffsetFetch(string select, Selection selection, bool ordered) =>
			select + (ordered ? "" : " ORDER BY 1") + " OFFSET " + selection.Offset + " ROWS FETCH NEXT " + selection.Count + " ROWS ONLY";

		/// <summary>A table schema from rows (column name, type name, default text) in physical order and rows
		/// (key name, column name) of its unique and primary keys; a column is unique when a key has it alone.</summary>
		public static TableSchema Schema(Identifier table, IEnumerable<object[]> columns, IEnumerable<object[]> keys)
		{
			var unique = new HashSet<string>(keys.GroupBy(row => row[0]).Where(key => key.Count() == 1).Select(key => (string)key.First()[1]));
			var columnSchemas = columns.Select(row => new ColumnSchema((string)row[0], DataTypeOf((string)row[1]), unique.Contains((string)row[0]), DefaultOf(row[2] as string)))
				.ToList();
			if (columnSchemas.Count == 0)
				throw new DataStoreException(DataStoreError.FailureToRetrieveSchema, "No table " + table + ".");
			return new TableSchema(table, columnSchemas);
		}

		public static IEnumerable<object[]> Rows(DataTable table) => table.Rows.Cast<DataRow>().Select(row => row.ItemArray);

		public static ColumnDataType DataTypeOf(string typeName)
		{
			string type = typeName.ToUpperInvariant();
			if (type == "BIT" || type.Contains("BOOL"))
				return ColumnDataType.Boolean;
			if (type.Contains("OFFSET") || type.Contains("TIME ZONE"))
				return ColumnDataType.DateTimeOffset;
			if (type == "DATE")
				return ColumnDataType.Date;
			if (type.Contains("DATE") || type.Contains("TIME"))
				return ColumnDataType.DateTime;
			if (type.Contains("BLOB") || type.Contains("BINARY") || type.Contains("IMAGE") || type.Contains("RAW"))
				return ColumnDataType.Binary;
			if (type.Contains("INT"))
				return ColumnDataType.Integer;
			if (new[] { "REAL", "FLOAT", "DOUBLE", "DEC", "NUMERIC", "NUMBER", "MONEY", "SINGLE", "CURRENCY" }.Any(type.Contains))
				return ColumnDataType.Real;
			return ColumnDataType.Text;
		}

		/// <summary>A column default as the database reports it: ('x'), ((0)), N'x', 'x', 0, NULL, or an expression kept as text.</summary>
		public static object DefaultOf(string text)
		{
			if (text == null)
				return null;
			text = text.Trim();
			while (text.StartsWith("(") && text.EndsWith(")"))
				text = text.Substring(1, text.Length - 2).Trim();
			if (text.StartsWith("N'"))
				text = text.Substring(1);
			if (text.Length > 1 && text.StartsWith("'") && text.EndsWith("'"))
				return text.Substring(1, text.Length - 2).Replace("''", "'");
			if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
				return integer;
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
				return real;
			return text.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : text;
		}
	}
}
