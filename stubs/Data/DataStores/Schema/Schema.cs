// Stand-in for the maker's Data library: what a store reports about its tables.
using System.Collections.Generic;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Definitions;

namespace Data.DataStores.Schema
{
	public class TableInfo
	{
		public TableInfo(Identifier tableName)
		{
			TableName = tableName;
		}

		public Identifier TableName { get; }

		public override string ToString() => TableName.ToString();
	}

	public class TableSchema
	{
		public TableSchema(Identifier tableName, IEnumerable<ColumnSchema> columns)
		{
			TableName = tableName;
			Columns = columns;
		}

		public Identifier TableName { get; }

		/// <summary>In the table's physical column order.</summary>
		public IEnumerable<ColumnSchema> Columns { get; }
	}

	public class ColumnSchema
	{
		public ColumnSchema(string columnName, ColumnDataType dataType, bool isUnique, object defaultValue)
		{
			ColumnName = columnName;
			DataType = dataType;
			IsUnique = isUnique;
			DefaultValue = defaultValue;
		}

		public string ColumnName { get; }

		public ColumnDataType DataType { get; }

		public bool IsUnique { get; }

		public object DefaultValue { get; }
	}
}
