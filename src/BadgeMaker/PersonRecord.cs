using System;
using BadgeMaker.Configuration;

namespace BadgeMaker
{
	/// <summary>
	/// A person record's values, positioned as its definition's properties. Database nulls are held as null.
	/// </summary>
	public class PersonRecord
	{
		private readonly object[] _values;

		public PersonRecord(long id, long version, PersonRecordDefinition definition)
			: this(id, version, definition, null)
		{
		}

		/// <param name="values">Values by property index; values past the last property are ignored.</param>
		public PersonRecord(long id, long version, PersonRecordDefinition definition, object[] values)
		{
			ID = id;
			Version = version;
			Definition = definition;
			_values = new object[definition.Properties.Count];
			for (var i = 0; i < _values.Length && values != null && i < values.Length; i++)
			{
				_values[i] = values[i] is DBNull ? null : values[i];
			}
		}

		public long ID { get; }
		public long Version { get; set; }
		public PersonRecordDefinition Definition { get; }

		public object this[ColumnConfiguration column]
		{
			get { return this[column.FullColumnName]; }
			set { _values[Definition.GetPropertyIndex(column)] = value is DBNull ? null : value; }
		}

		/// <summary>
		/// The value of the property with the full column name; null if the definition lacks it.
		/// </summary>
		public object this[string fullColumnName]
		{
			get { return Definition.TryGetPropertyIndex(fullColumnName, out var index) ? _values[index] : null; }
		}
	}
}
