using System;
using System.Globalization;

namespace BadgeMaker.Configuration
{
	/// <summary>
	/// A trigger executes an action based on a certain event at a certain time.
	/// </summary>
	public class Trigger
	{
		public Trigger(long id, ColumnConfiguration column, TriggerCondition condition, TriggerAction action)
		{
			ID = id;
			Column = column;
			Condition = condition;
			Action = action;
		}

		public long ID { get; internal set; }

		public ColumnConfiguration Column { get; private set; }

		public TriggerCondition Condition { get; private set; }
		public TriggerAction Action { get; private set; }

		public long State { get; set; }

		public long Value { get; set; }

		/// <summary>
		/// This property contains a constant value to insert or to add for some actions.
		/// </summary>
		public string ConstantValue { get; set; }

		public DateUnit DateIncrementUnit { get; set; }
		public long DateIncrementValue { get; set; }

		public bool InvertCardSerialNumber { get; set; }
		public bool UseDecimalCardSerialNumberFormat { get; set; }

		public int MinimumRandomValue { get; set; }
		public int MaximumRandomValue { get; set; }

		public string CardNumberFieldName { get; set; }

		/// <summary>
		/// Converts the text to the column's type. Convert turns a null string into 0 for Integer
		/// and Numeric columns, so those never yield DBNull. Numbers parse with the current
		/// culture, for example "12" gives 12L. Dates parse with the invariant culture. Non-numeric
		/// or non-date text throws FormatException.
		/// </summary>
		public object GetConstantValue()
		{
			if (Column != null)
			{
				if (Column.DataType == ColumnType.Integer)
					return Convert.ToInt64(ConstantValue);

				if (Column.DataType == ColumnType.Numeric)
					return Convert.ToDouble(ConstantValue);

				if ((Column.DataType == ColumnType.Date || Column.DataType == ColumnType.DateTime) && ConstantValue != null)
					return Convert.ToDateTime(ConstantValue, CultureInfo.InvariantCulture);
			}

			// With no column, or for other types, the raw text is returned. Null becomes
			// DBNull.Value so it can be written as a database null.
			return ConstantValue ?? (object)DBNull.Value;
		}


		/* This function checks whether a message combination makes sense or not, including:
			- "Set to current date" only for Date and DateTime columns
			- "Set to random number", "add value" and "Set to counter value" only for bigint and numeric columns
			- "Set card serial number" only for Text columns, either "after encoding" or "after printing"
			- "Set CSN into card number field" only for allowed columns, either "after encoding" or "after printing"
			- "Set status check url" only for Text columns and only condition "after status check created"
			- "Set constant value" is always allowed
			- the rest is always allowed */
		public static bool IsCombinationValid(TriggerCondition condition, TriggerAction action, ColumnType dataType)
		{
			// Any action not listed here is accepted for every condition and column type.
			switch (action)
			{
				case TriggerAction.SetCurrentDate:
					return dataType == ColumnType.Date || dataType == ColumnType.DateTime;
				case TriggerAction.SetRandomNumber:
				case TriggerAction.AddValue:
				case TriggerAction.SetCounterValue:
					return dataType == ColumnType.Integer || dataType == ColumnType.Numeric;
				case TriggerAction.SetConstantValue:
					return true;
				case TriggerAction.SetCardSerialNumber:
					// A card serial number is only available once the card has been encoded or
					// printed.
					return (condition == TriggerCondition.AfterEncoding || condition == TriggerCondition.AfterPrinting) && dataType == ColumnType.Text;
				case TriggerAction.SetCardNumberField:
					return (condition == TriggerCondition.AfterEncoding || condition == TriggerCondition.AfterPrinting) && (dataType == ColumnType.Text || dataType == ColumnType.Integer || dataType == ColumnType.Numeric);
				case TriggerAction.SetStatusCheckUrl:
					// The URL exists only after a status check has been created or updated.
					return condition == TriggerCondition.AfterCreateOrUpdateStatusCheck && dataType == ColumnType.Text;
				default:
					return true;
			}
		}

		public override bool Equals(object obj)
		{
			var o = obj as Trigger;
			if (o == null)
				return false;

			// ID, the card serial number options, the random range and CardNumberFieldName do not
			// take part in equality.
			if (Condition != o.Condition || Action != o.Action || State != o.State || Value != o.Value || ConstantValue != o.ConstantValue || DateIncrementUnit != o.DateIncrementUnit || DateIncrementValue != o.DateIncrementValue)
				return false;

			if ((Column == null) != (o.Column == null))
				return false;

			// Columns are compared by ColumnName only, not by reference or other settings.
			if (Column != null && o.Column != null && Column.ColumnName != o.Column.ColumnName)
				return false;

			return true;
		}

		public override int GetHashCode()
		{
			return BadgeMakerShared.Util.HashUtil.CreateHashCode(Column, Condition, Action);
		}
	}
}
