/*
 * Carries the per-project changes for one column: its name, its original name and a mapping
 * between enumeration values, all set once at construction.
 */
using System.Collections.Generic;
using System.Linq;

namespace BadgeMaker.Configuration
{
	/// <summary>
	/// Describes modifications that should be applied to a column for the project.
	/// </summary>
	public class ColumnModifications
	{
		public ColumnModifications(string columnName, string originalColumnName, IDictionary<string, string> enumerationValueMapping)
		{
			ColumnName = columnName;
			OriginalColumnName = originalColumnName;
			// The mapping is copied into a new dictionary, so later edits to the caller's
			// dictionary do not show here; null gives an empty dictionary.
			EnumerationValueMapping = enumerationValueMapping != null ? enumerationValueMapping.ToDictionary(kv => kv.Key, kv => kv.Value) : new Dictionary<string, string>();
		}

		public string ColumnName { get; private set; }
		public string OriginalColumnName { get; private set; }
		public IDictionary<string, string> EnumerationValueMapping { get; private set; }
	}
}
