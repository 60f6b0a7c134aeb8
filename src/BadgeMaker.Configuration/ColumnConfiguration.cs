using System.Collections.Generic;
using System.Linq;

namespace BadgeMaker.Configuration
{
	/// <summary>
	/// A column of a data source table. Column configurations are equal if their references are equal.
	/// </summary>
	public class ColumnConfiguration
	{
		public ColumnConfiguration(long id, string columnName, string displayName, ColumnType dataType, bool isAutoIncrement, ColumnPermission permission, ColumnConstraint constraint, object defaultValue, IEnumerable<string> enumerationValues, long displayOrder)
		{
			ID = id;
			ColumnName = columnName;
			DisplayName = displayName;
			DataType = dataType;
			IsAutoIncrement = isAutoIncrement;
			Permission = permission;
			Constraint = constraint;
			DefaultValue = defaultValue;
			EnumerationValues = enumerationValues?.ToArray();
			DisplayOrder = displayOrder;
		}

		public long ID { get; internal set; }
		public string ColumnName { get; }
		public string DisplayName { get; }
		public ColumnType DataType { get; }
		public bool IsAutoIncrement { get; }
		public ColumnPermission Permission { get; }
		public ColumnConstraint Constraint { get; }
		public object DefaultValue { get; }
		public IEnumerable<string> EnumerationValues { get; }
		public long DisplayOrder { get; }

		/// <summary>
		/// The table holding the column; set by the table's constructor.
		/// </summary>
		public TableConfiguration Table { get; internal set; }

		/// <summary>
		/// The name that keys the column in records and bindings: the column name in the local project database,
		/// "{DatabaseName}_{DataSourceID}.{TableName}.{ColumnName}" in an external data source.
		/// </summary>
		public string FullColumnName
		{
			get
			{
				var dataSource = Table?.DataSource;
				if (dataSource == null || dataSource.DatabaseType == DatabaseType.LocalProject)
				{
					return ColumnName;
				}
				return string.Format("{0}_{1}.{2}.{3}", dataSource.DatabaseName, dataSource.ID, string.Join(".", Table.TableName.Parts), ColumnName);
			}
		}
	}
}
