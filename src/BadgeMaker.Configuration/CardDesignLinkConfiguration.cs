using BadgeMakerShared.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BadgeMaker.Configuration
{
	public class CardDesignLinkConfiguration
	{
		private Dictionary<string, CardDesignInfo> _valueMapping;

		public CardDesignLinkConfiguration(ColumnConfiguration cardDesignColumn, IDictionary<string, CardDesignInfo> valueMapping, CardDesignInfo defaultCardDesign)
		{
			CardDesignColumn = cardDesignColumn;
			// Copies the mapping so later changes to the caller's dictionary have no effect here.
			// A null mapping becomes empty, so every lookup then returns DefaultCardDesign.
			_valueMapping = valueMapping != null ? valueMapping.ToDictionary(kv => kv.Key, kv => kv.Value) : new Dictionary<string, CardDesignInfo>();
			DefaultCardDesign = defaultCardDesign;
		}

		/// <summary>
		/// The system column that determines the card design for automatic linking. If null, automatic linking
		/// is disabled.
		/// </summary>
		public ColumnConfiguration CardDesignColumn { get; private set; }
		
		/// <summary>
		/// Gets a value indicating whether automatic linking is enabled.
		/// </summary>
		public bool IsAutomaticLinkingEnabled => CardDesignColumn != null;

		/// <summary>
		/// Mapping from values of the card design column to card design information. If automatic linking is enabled,
		/// only the values of this dictionary can match records in BadgeMaker. This is particularly useful for enumeration values.
		/// </summary>
		public IReadOnlyDictionary<string, CardDesignInfo> ValueMapping => _valueMapping;
		
		/// <summary>
		/// The fallback design when the value of the card design column is not mapped to a template in ValueMapping.
		/// </summary>
		public CardDesignInfo DefaultCardDesign { get; private set; }

		/// <summary>
		/// Gets the design info for a card design column value.
		/// </summary>
		/// <param name="value">The value of the card design column.</param>
		/// <returns>The design info linked to the specified value.</returns>
		public CardDesignInfo GetCardDesignInfo(string value)
		{
			// A null value cannot be a dictionary key, because ContainsKey would throw. Null and
			// unmapped values both fall back to DefaultCardDesign.
			if (value != null && ValueMapping.ContainsKey(value))
				return ValueMapping[value];

			return DefaultCardDesign;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is CardDesignLinkConfiguration o))
				return false;

			// The mapping comparison depends on order: pairs are compared in enumeration order,
			// not as a set.
			return Equals(CardDesignColumn, o.CardDesignColumn) &&
				ValueMapping.SequenceEqual(o.ValueMapping) &&
				Equals(DefaultCardDesign, o.DefaultCardDesign);
		}

		public override int GetHashCode()
		{
			// Combines the column with every mapping pair in enumeration order. DefaultCardDesign
			// is not part of the hash.
			var result = HashUtil.CreateHashCode(CardDesignColumn);
			foreach (var pair in ValueMapping)
				result = HashUtil.UpdateHashCode(result, pair.Key, pair.Value);

			return result;
		}
	}
}
