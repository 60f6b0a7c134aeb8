/*
 * Holds whether digital IDs are enabled, which column supplies the e-mail address and which
 * digital ID type is used.
 */
using BadgeMaker.DigitalIDs;
using BadgeMakerShared.Util;

namespace BadgeMaker.Configuration
{
	public class DigitalIdConfiguration
	{
		public DigitalIdConfiguration(bool isDigitalIdEnabled, ColumnConfiguration emailColumn, DigitalIdType digitalIdType)
		{
			IsDigitalIdEnabled = isDigitalIdEnabled;
			EmailColumn = emailColumn;
			DigitalIdType = digitalIdType;
		}

		public bool IsDigitalIdEnabled { get; private set; }
		public ColumnConfiguration EmailColumn { get; private set; }
		public DigitalIdType DigitalIdType { get; private set; }

		public override bool Equals(object obj)
		{
			if (!(obj is DigitalIdConfiguration o))
				return false;

			// Email columns are matched by ColumnName alone. Two distinct column objects with the
			// same name, or two null columns, count as equal.
			return IsDigitalIdEnabled == o.IsDigitalIdEnabled &&
				EmailColumn?.ColumnName == o.EmailColumn?.ColumnName &&
				DigitalIdType == o.DigitalIdType;
		}

		public override int GetHashCode()
		{
			return HashUtil.CreateHashCode(IsDigitalIdEnabled, EmailColumn, DigitalIdType);
		}
	}
}
