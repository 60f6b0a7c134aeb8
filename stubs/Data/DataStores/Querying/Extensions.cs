// Stand-in for the maker's Data library: the fluent form of a select (table.Select(columns).Where(filter).Execute(store)).
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Data.DataStores.Querying.Commands;
using Data.DataStores.Querying.Definitions;

namespace Data.DataStores.Querying.Extensions
{
	public static class QueryExtensions
	{
		public static SelectDataCommand Select(this TableDefinition table, params string[] columns) => new SelectDataCommand(table, columns);

		public static SelectDataCommand Where(this SelectDataCommand command, Expression filter) =>
			new SelectDataCommand(command.From, command.Columns, command.Joins, filter, command.Order, command.Selection, command.Distinct, command.Grouping);

		public static IEnumerable<DataRow> Execute(this SelectDataCommand command, IQueryable store) => store.SelectData(command).Rows.Cast<DataRow>();

		public static Operation Equal(this Expression left, object right) => Operation.Equal(left, right);
	}
}
