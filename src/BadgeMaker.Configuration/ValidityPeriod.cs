/*
 * Stores a validity length as a count and a unit; the extension adds that length to a date.
 */
using System;

namespace BadgeMaker.Configuration
{
	public struct ValidityPeriod
	{
		public ValidityPeriod(int value, DateUnit dateUnit)
		{
			Value = value;
			DateUnit = dateUnit;
		}

		public int Value { get; }
		public DateUnit DateUnit { get; }
	}

	public static class ValidityPeriodExtensions
	{
		public static DateTimeOffset AddValidityPeriod(this DateTimeOffset dateTimeOffset, ValidityPeriod validityPeriod)
		{
			switch (validityPeriod.DateUnit)
			{
				case DateUnit.Days:
					return dateTimeOffset.AddDays(validityPeriod.Value);
				case DateUnit.Weeks:
					// Weeks become days, so 2 weeks adds 14 days. Months and years use AddMonths
					// and AddYears, which clamp to the month's last day.
					return dateTimeOffset.AddDays(validityPeriod.Value * 7);
				case DateUnit.Months:
					return dateTimeOffset.AddMonths(validityPeriod.Value);
				case DateUnit.Years:
					return dateTimeOffset.AddYears(validityPeriod.Value);
				default:
					// Any other unit value is treated as days.
					return dateTimeOffset.AddDays(validityPeriod.Value);
			}
		}
	}
}
