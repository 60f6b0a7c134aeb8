// Stand-in for the maker's Data library: the query expression model (identifiers, operations, aliases, trigger
// references). Stores render it to parameterised SQL; any operand that is not an Expression is bound as a parameter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Data.DataStores.Querying.Definitions;

namespace Data.DataStores.Querying
{
	public abstract class Expression
	{
	}

	public interface IResultColumn
	{
	}

	public class Identifier : Expression, IResultColumn
	{
		public Identifier(string name) : this(new[] { name }) { }

		public Identifier(string parent, string name) : this(new[] { parent, name }) { }

		public Identifier(Identifier parent, string name) : this(parent.Parts.Concat(new[] { name })) { }

		public Identifier(IEnumerable<string> parts)
		{
			Parts = parts.ToList().AsReadOnly();
		}

		public IList<string> Parts { get; }

		public string Name => Parts[Parts.Count - 1];

		public string ParentName => Parts.Count > 1 ? Parts[Parts.Count - 2] : null;

		public bool IsParentOf(Identifier other) =>
			other.Parts.Count == Parts.Count + 1 && Parts.SequenceEqual(other.Parts.Take(Parts.Count));

		public static implicit operator Identifier(string name) => name == null ? null : new Identifier(name);

		public static implicit operator Identifier(TableDefinition table) => table?.Name;

		public static bool operator ==(Identifier a, Identifier b) => Equals(a, b);

		public static bool operator !=(Identifier a, Identifier b) => !Equals(a, b);

		public override bool Equals(object obj) => obj is Identifier other && Parts.SequenceEqual(other.Parts);

		public override int GetHashCode() => Parts.Aggregate(17, (h, p) => h * 31 + (p?.GetHashCode() ?? 0));

		public override string ToString() => string.Join(".", Parts);
	}

	public enum TriggerIdentifierType
	{
		New
	}

	public class TriggerIdentifier : Expression
	{
		public TriggerIdentifier(TriggerIdentifierType type, string column)
		{
			Type = type;
			Column = column;
		}

		public TriggerIdentifierType Type { get; }

		public string Column { get; }

		public override string ToString() => Type.ToString().ToUpperInvariant() + "." + Column;
	}

	public class ExpressionAlias : IResultColumn
	{
		public ExpressionAlias(string alias, Expression expression)
		{
			Alias = alias;
			Expression = expression;
		}

		public string Alias { get; }

		public Expression Expression { get; }
	}

	/// <summary>The conditions come first, up to BeginsWith; stores rely on that order.</summary>
	public enum Operator
	{
		Equal,
		NotEqual,
		GreaterThan,
		LessThanOrEqual,
		Between,
		In,
		And,
		Or,
		IsNull,
		IsNotNull,
		BeginsWith,
		Count,
		Max,
		Add,
		Coalesce,
		Now,
		FormatDate
	}

	public class Operation : Expression
	{
		public Operation(Operator op, params object[] operands) : this(op, (IEnumerable<object>)operands) { }

		public Operation(Operator op, IEnumerable<object> operands)
		{
			Operator = op;
			Operands = operands.ToList().AsReadOnly();
		}

		public Operator Operator { get; }

		public IList<object> Operands { get; }

		public Operation AddOperands(IEnumerable values) => new Operation(Operator, Operands.Concat(values.Cast<object>()));

		public static Operation Equal(object left, object right) => new Operation(Operator.Equal, left, right);

		public static Operation NotEqual(object left, object right) => new Operation(Operator.NotEqual, left, right);

		public static Operation GreaterThan(object left, object right) => new Operation(Operator.GreaterThan, left, right);

		public static Operation LessThanOrEqual(object left, object right) => new Operation(Operator.LessThanOrEqual, left, right);

		public static Operation And(params Expression[] operands) => new Operation(Operator.And, operands);

		public static Operation Or(params Expression[] operands) => new Operation(Operator.Or, operands);

		public static Operation In(Expression column, IEnumerable values) => new Operation(Operator.In, column).AddOperands(values);

		public static Operation IsNull(Expression operand) => new Operation(Operator.IsNull, operand);

		public static Operation IsNotNull(Expression operand) => new Operation(Operator.IsNotNull, operand);

		public static Operation BeginsWith(Expression operand, string prefix) => new Operation(Operator.BeginsWith, operand, prefix);

		public static Operation Max(Expression operand) => new Operation(Operator.Max, operand);

		public static Operation Max(Expression operand, object other) => new Operation(Operator.Max, operand, other);

		public static Operation Count(Expression operand) => new Operation(Operator.Count, operand);

		public static Operation Add(object left, object right) => new Operation(Operator.Add, left, right);

		public static Operation Coalesce(object value, object fallback) => new Operation(Operator.Coalesce, value, fallback);

		public static Operation Now() => new Operation(Operator.Now);

		public static Operation FormatDate(Expression column, string format) => new Operation(Operator.FormatDate, column, format);

		public override bool Equals(object obj) =>
			obj is Operation other && Operator == other.Operator && Operands.SequenceEqual(other.Operands);

		public override int GetHashCode() => Operands.Aggregate((int)Operator, (h, o) => h * 31 + (o?.GetHashCode() ?? 0));

		public override string ToString() => Operator + "(" + string.Join(", ", Operands.Select(o => o ?? "NULL")) + ")";
	}
}
