// Stand-in for the maker's Data library: the data and schema commands that an IQueryable executes. Tables are
// Identifiers (a string or a TableDefinition converts implicitly); columns are names, ColumnDefinitions, Identifiers
// or ExpressionAliases.
using System.Collections.Generic;
using System.Linq;
using Data.DataStores.Querying.Definitions;

namespace Data.DataStores.Querying.Commands
{
	/// <summary>A statement that may stand in a trigger's body.</summary>
	public interface ITriggerStatement
	{
	}

	public class SelectDataCommand
	{
		public SelectDataCommand(Identifier from, IEnumerable<object> columns = null, IEnumerable<JoinClause> joins = null, Expression filter = null,
			Ordering order = null, Selection selection = null, bool distinct = false, Grouping grouping = null)
		{
			From = from;
			Columns = columns;
			Joins = joins;
			Filter = filter;
			Order = order;
			Selection = selection;
			Distinct = distinct;
			Grouping = grouping;
		}

		public Identifier From { get; }

		public IEnumerable<object> Columns { get; }

		public IEnumerable<JoinClause> Joins { get; }

		public Expression Filter { get; }

		public Ordering Order { get; }

		public Selection Selection { get; }

		public bool Distinct { get; }

		public Grouping Grouping { get; }
	}

	public class InsertDataCommand
	{
		public InsertDataCommand(Identifier into, IDictionary<string, object> values, FailureClause failureClause = FailureClause.Undefined)
			: this(into, values.Keys, new[] { values.Values.ToArray() }, failureClause)
		{
		}

		public InsertDataCommand(Identifier into, IEnumerable<object> columns, IEnumerable<object[]> values, FailureClause failureClause = FailureClause.Undefined)
		{
			Into = into;
			ColumnNames = columns.Select(column => column.ToString()).ToArray();
			ValueExpressionRows = values;
			FailureClause = failureClause;
		}

		public Identifier Into { get; }

		public string TableName => Into.Name;

		public string[] ColumnNames { get; }

		public IEnumerable<object[]> ValueExpressionRows { get; }

		public FailureClause FailureClause { get; }
	}

	public class InsertDataFromSelectCommand
	{
		public InsertDataFromSelectCommand(Identifier into, SelectDataCommand select, IEnumerable<string> columns)
		{
			Into = into;
			Select = select;
			Columns = columns;
		}

		public Identifier Into { get; }

		public SelectDataCommand Select { get; }

		public IEnumerable<string> Columns { get; }
	}

	public class UpdateDataCommand : ITriggerStatement
	{
		public UpdateDataCommand(Identifier table, IDictionary<string, object> values, Expression filter = null, FailureClause failureClause = FailureClause.Undefined)
		{
			Table = table;
			Values = values;
			Filter = filter;
			FailureClause = failureClause;
		}

		public Identifier Table { get; }

		public IDictionary<string, object> Values { get; }

		public Expression Filter { get; }

		public FailureClause FailureClause { get; }
	}

	public class DeleteDataCommand
	{
		public DeleteDataCommand(Identifier table, Expression where = null)
		{
			Table = table;
			Where = where;
		}

		public Identifier Table { get; }

		public Expression Where { get; }
	}

	public class CreateTableCommand
	{
		public CreateTableCommand(TableDefinition table)
		{
			Table = table;
		}

		public TableDefinition Table { get; }
	}

	/// <summary>Rebuilds a table to a new definition, copying each mapped column (old name to new name).</summary>
	public class AlterTableCommand
	{
		public AlterTableCommand(TableDefinition table, IDictionary<string, string> columnMapping)
		{
			Table = table;
			ColumnMapping = columnMapping;
		}

		public TableDefinition Table { get; }

		public IDictionary<string, string> ColumnMapping { get; }
	}

	public class RenameTableCommand
	{
		public RenameTableCommand(string oldName, string newName)
		{
			OldName = oldName;
			NewName = newName;
		}

		public string OldName { get; }

		public string NewName { get; }
	}

	public class CreateTriggerCommand
	{
		public CreateTriggerCommand(TriggerDefinition trigger)
		{
			Trigger = trigger;
		}

		public TriggerDefinition Trigger { get; }
	}
}
