// Stand-in for the maker's Data library: table, column and trigger definitions that CreateTable, AlterTable and
// CreateTrigger render to DDL.
using System.Collections.Generic;
using Data.DataStores.Querying.Commands;

namespace Data.DataStores.Querying.Definitions
{
	public enum ColumnDataType
	{
		Integer,
		Text,
		DateTime,
		Boolean,
		Real,
		Binary,
		Date,
		DateTimeOffset
	}

	public class ColumnDefinition
	{
		public ColumnDefinition(string tableName, string columnName, ColumnDataType dataType, bool isRequired, bool isUnique, bool isAutoIncrement, object defaultValue)
		{
			TableName = tableName;
			ColumnName = columnName;
			DataType = dataType;
			IsRequired = isRequired;
			IsUnique = isUnique;
			IsAutoIncrement = isAutoIncrement;
			DefaultValue = defaultValue;
		}

		public string TableName { get; }

		public string ColumnName { get; }

		public ColumnDataType DataType { get; }

		public bool IsRequired { get; }

		public bool IsUnique { get; }

		public bool IsAutoIncrement { get; }

		public object DefaultValue { get; }

		public static implicit operator string(ColumnDefinition column) => column?.ColumnName;

		public override string ToString() => ColumnName;
	}

	public class TableDefinition
	{
		private readonly List<ColumnDefinition> _columns = new List<ColumnDefinition>();

		public TableDefinition(Identifier name)
		{
			Name = name;
		}

		internal Identifier Name { get; }

		internal string PrimaryKeyName { get; private set; }

		internal string PrimaryKeyColumn { get; private set; }

		public string TableName => Name.Name;

		public IEnumerable<ColumnDefinition> Columns => _columns;

		public ColumnDefinition AddColumn(string name, ColumnDataType type, bool isNotNull = false, bool isUnique = false, bool isAutoIncrement = false, object defaultValue = null)
		{
			var column = new ColumnDefinition(TableName, name, type, isNotNull, isUnique, isAutoIncrement, defaultValue);
			_columns.Add(column);
			return column;
		}

		public void SetPrimaryKey(string constraintName, string column)
		{
			PrimaryKeyName = constraintName;
			PrimaryKeyColumn = column;
		}

		public Identifier Col(string name) => new Identifier(Name, name);

		public override string ToString() => Name.ToString();
	}

	public enum TriggerActivation
	{
		After
	}

	public enum TriggerCondition
	{
		Insert,
		Update
	}

	public class TriggerDefinition
	{
		public TriggerDefinition(string name, TriggerActivation activation, TriggerCondition condition, string tableName, ITriggerStatement[] statements)
		{
			Name = name;
			Activation = activation;
			Condition = condition;
			TableName = tableName;
			Statements = statements;
		}

		public string Name { get; }

		public TriggerActivation Activation { get; }

		public TriggerCondition Condition { get; }

		public string TableName { get; }

		public ITriggerStatement[] Statements { get; }
	}
}
