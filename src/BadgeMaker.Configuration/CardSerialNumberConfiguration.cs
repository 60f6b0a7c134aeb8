/*
 * Holds how a card serial number is shown: its format and whether it is inverted.
 */
namespace BadgeMaker.Configuration
{
	public class CardSerialNumberConfiguration
	{
		public CardSerialNumberConfiguration(CardSerialNumberFormat format, bool isInverted)
		{
			Format = format;
			IsInverted = isInverted;
		}

		public CardSerialNumberFormat Format { get; private set; }
		public bool IsInverted { get; private set; }
	}
}
