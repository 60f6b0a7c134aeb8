using BadgeMakerShared.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BadgeMaker.Configuration
{
	/// <summary>
	/// Indices follow the order of the sequence given to the constructor.
	/// </summary>
	public class PersonRecordDefinition
	{
		private ColumnConfiguration[] _properties;
		private Dictionary<string, int> _propertyNameIndices;

		/// <summary>
		/// A null sequence gives an empty definition. When two columns share a FullColumnName, the
		/// later index overwrites the earlier one without an error.
		/// </summary>
		public PersonRecordDefinition(IEnumerable<ColumnConfiguration> properties)
		{
			_properties = properties != null ? properties.ToArray() : new ColumnConfiguration[0];
			_propertyNameIndices = new Dictionary<string, int>();

			for (var i = 0; i < _properties.Length; i++)
				_propertyNameIndices[_properties[i].FullColumnName] = i;
		}

		public IList<ColumnConfiguration> Properties
		{
			get { return _properties; }
			private set
			{
				_properties = value != null ? value.ToArray() : new ColumnConfiguration[0];
			}
		}

		/// <summary>
		/// Returns the index of the given person record property in the data array of <see cref="PersonRecord"/>.
		/// </summary>
		/// <param name="fullColumnName">Name of person record field</param>
		/// <returns>Index of the field in data array</returns>
		public int GetPropertyIndex(string fullColumnName)
		{
			// Throws KeyNotFoundException for an unknown name; use TryGetPropertyIndex when the
			// column may be absent.
			return _propertyNameIndices[fullColumnName];
		}

		public bool TryGetPropertyIndex(string fullColumnName, out int index)
		{
			return _propertyNameIndices.TryGetValue(fullColumnName, out index);
		}

		/// <summary>
		/// Returns the index of the given column in the data array of <see cref="PersonRecord"/>.
		/// </summary>
		/// <param name="column">Column configuration</param>
		/// <returns>Index of the field in data array</returns>
		public int GetPropertyIndex(ColumnConfiguration column)
		{
			return _propertyNameIndices[column.FullColumnName];
		}
	}
}
