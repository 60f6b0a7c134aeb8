// Replacement for the maker's CCIParser library, data side: the Wiegand data element, its XML form and the card context keys.
//
// XML form of the data elements in this replacement: a Wiegand number element is <WiegandNumber layout="..." />, where
// layout gives the custom Wiegand format one letter a bit, e.g. "EFFFFFFFFNNNNNNNNNNNNNNNNO" (even parity, facility
// code, card number, odd parity).
using System;
using System.Xml;
using CCIParser.Data.Elements;

namespace CCIParser.Data
{
	public interface IDataElement
	{
	}

	public static class CardContextProperties
	{
		/// <summary>Key of the card serial number (hex) in the trigger arguments after encoding or printing.</summary>
		public const string SerialNumber = "SerialNumber";
	}

	public static class DataElementWriter
	{
		public static void SaveDataElement(IDataElement dataElement, XmlWriter writer)
		{
			switch (dataElement)
			{
				case WiegandNumberElement wiegandNumber:
					writer.WriteStartElement("WiegandNumber");
					writer.WriteAttributeString("layout", wiegandNumber.Layout);
					writer.WriteEndElement();
					break;
				default:
					throw new NotSupportedException("Unknown data element " + dataElement.GetType().Name + ".");
			}
		}
	}

	public static class DataElementParser
	{
		public static IDataElement ParseDataElement(XmlElement element)
		{
			switch (element.Name)
			{
				case "WiegandNumber":
					return new WiegandNumberElement(element.GetAttribute("layout"));
				default:
					throw new NotSupportedException("Unknown data element <" + element.Name + ">.");
			}
		}
	}
}

namespace CCIParser.Data.Elements
{
	/// <summary>A number written in a custom Wiegand format.</summary>
	public class WiegandNumberElement : IDataElement
	{
		public WiegandNumberElement(string layout)
		{
			Layout = layout;
		}

		/// <summary>The format's bits, one letter each: E even parity, O odd parity, F facility code, N card number.</summary>
		public string Layout { get; }
	}
}

namespace CCIParser.Data.Elements.Wiegand
{
	/// <summary>The standard Wiegand formats: 26 and 34 bits.</summary>
	public enum WiegandFormat
	{
		Wiegand26,
		ThirtyFour
	}
}
