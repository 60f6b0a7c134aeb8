using System.Collections.Generic;
using System.Linq;
using Data.DataStores.Querying;

namespace BadgeMaker.Configuration
{
	public class TableConfiguration
	{
		public TableConfiguration(long id, Identifier tableName, bool isPrimary, TablePermissions permissions, IEnumerable<ColumnConfiguration> columns, ColumnConfiguration primaryColumn, ColumnConfiguration parentLinkColumn)
		{
			ID = id;
			TableName = tableName;
			IsPrimary = isPrimary;
			Permissions = permissions;
			Columns = columns.ToArray();
			PrimaryColumn = primaryColumn;
			ParentLinkColumn = parentLinkColumn;

			foreach (var column in Columns)
			{
				column.Table = this;
			}
		}

		public long ID { get; internal set; }
		public Identifier TableName { get; }
		public bool IsPrimary { get; }
		public TablePermissions Permissions { get; }
		public IEnumerable<ColumnConfiguration> Columns { get; }

		/// <summary>
		/// The table's key column.
		/// </summary>
		public ColumnConfiguration PrimaryColumn { get; }

		/// <summary>
		/// The column of the parent table whose value equals this table's key; null for a table that links to no parent.
		/// </summary>
		public ColumnConfiguration ParentLinkColumn { get; }

		/// <summary>
		/// The data source holding the table; set by the data source's constructor.
		/// </summary>
		public DataSourceConfiguration DataSource { get; internal set; }
	}
}
