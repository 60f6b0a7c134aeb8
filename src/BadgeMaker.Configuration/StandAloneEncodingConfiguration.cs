using CCIParser.Data.Elements;
using CCIParser.Data.Elements.Wiegand;
using System;
using System.Linq;

namespace BadgeMaker.Configuration
{
	public class StandAloneEncodingConfiguration
	{
		public StandAloneEncodingConfiguration(bool isEnabled, CardFrequency cardFrequency, CardIdentifierType cardIdentifierType, WiegandFormat wiegandFormat, WiegandNumberElement customWiegandFormat, ColumnConfiguration cardIdentifierColumn, ColumnConfiguration[] displayColumns)
		{
			IsEnabled = isEnabled;
			CardFrequency = cardFrequency;
			CardIdentifierType = cardIdentifierType;
			WiegandFormat = wiegandFormat;
			CustomWiegandFormat = customWiegandFormat;
			CardIdentifierColumn = cardIdentifierColumn;
			DisplayColumns = displayColumns ?? new ColumnConfiguration[0];
		}

		public bool IsEnabled { get; }
		public CardFrequency CardFrequency { get; }
		public CardIdentifierType CardIdentifierType { get; }
		public WiegandFormat WiegandFormat { get; }
		public WiegandNumberElement CustomWiegandFormat { get; }
		public ColumnConfiguration CardIdentifierColumn { get; }
		public ColumnConfiguration[] DisplayColumns { get; }

		/// <summary>
		///     Two <see cref="StandAloneEncodingConfiguration" />s are considered equal if all properties are equal. The
		///     <see cref="DisplayColumns" />, <see cref="ColumnConfiguration" />s, and <see cref="WiegandNumberElement" /> are
		///     considered equal if their reference equal. This is an aggressive caching strategy.
		/// </summary>
		/// <param name="obj">Second object to compare</param>
		/// <returns>True if configurations are equal; false otherwise</returns>
		public override bool Equals(object obj)
		{
			if (!(obj is StandAloneEncodingConfiguration o))
				return false;

			return IsEnabled == o.IsEnabled &&
				CardFrequency == o.CardFrequency &&
				CardIdentifierType == o.CardIdentifierType &&
				WiegandFormat == o.WiegandFormat &&
				Equals(CustomWiegandFormat, o.CustomWiegandFormat) &&
				Equals(CardIdentifierColumn, o.CardIdentifierColumn) &&
				DisplayColumns.SequenceEqual(o.DisplayColumns);
		}
	}
}
