// Stand-in for the maker's Data library: ordering, paging, grouping, joins and conflict clauses of the query model.
namespace Data.DataStores.Querying
{
	public enum OrderDirection
	{
		Ascending,
		Descending
	}

	public class OrderTerm
	{
		public OrderTerm(Expression expression, OrderDirection direction = OrderDirection.Ascending)
		{
			Expression = expression;
			Direction = direction;
		}

		public Expression Expression { get; }

		public OrderDirection Direction { get; }

		public override string ToString() => Expression + " " + Direction;
	}

	public class Ordering
	{
		public Ordering(OrderTerm term)
		{
			Term = term;
		}

		public OrderTerm Term { get; }
	}

	public class Selection
	{
		public Selection(int offset, int count)
		{
			Offset = offset;
			Count = count;
		}

		public int Offset { get; }

		public int Count { get; }
	}

	public class Grouping
	{
		public Grouping(Expression groupBy, Expression having = null)
		{
			GroupBy = groupBy;
			Having = having;
		}

		public Expression GroupBy { get; }

		public Expression Having { get; }
	}

	public enum JoinType
	{
		Inner,
		Left
	}

	public class JoinClause
	{
		public JoinClause(JoinType type, Identifier table, Identifier left, Identifier right) : this(type, table, Operation.Equal(left, right)) { }

		public JoinClause(JoinType type, Identifier table, Expression on)
		{
			Type = type;
			Table = table;
			On = on;
		}

		public JoinType Type { get; }

		public Identifier Table { get; }

		public Expression On { get; }
	}

	/// <summary>The conflict clause of INSERT and UPDATE: Halt is SQL's FAIL.</summary>
	public enum FailureClause
	{
		Undefined,
		Rollback,
		Abort,
		Halt,
		Ignore,
		Replace
	}
}
