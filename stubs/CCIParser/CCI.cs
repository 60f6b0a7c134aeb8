// Replacement for the maker's CCIParser library, chip side: loads a .cci chip-encoding instruction file and tells its chip type.
//
// The .cci format of this replacement is XML: a root element <CCI> whose first child element names the chip type, one of
// MifareClassic, MifarePlus, MifareDesfire, UhfGen2, IClass, Hitag2, ProxCard. For example:
//
//   <CCI>
//     <MifareDesfire />
//   </CCI>
//
// The chip element yields the matching instruction class (MifareDesfireInstructions, ...); its content is not read.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using CCIParser.Chip.Classic;
using CCIParser.Chip.Desfire;
using CCIParser.Chip.IClass;
using CCIParser.Chip.Plus;
using CCIParser.Chip.ProxCard;
using CCIParser.Chip.UhfGen2;

namespace CCIParser.Chip
{
	public interface IEncodingInstructions
	{
	}

	public class Hitag2Instructions : IEncodingInstructions
	{
	}

	public class CCI
	{
		private CCI(IEncodingInstructions encodingInstructions)
		{
			EncodingInstructions = encodingInstructions;
		}

		public IEncodingInstructions EncodingInstructions { get; }

		public static CCI LoadFromCCIStream(Stream stream)
		{
			var document = new XmlDocument();
			document.Load(stream);

			var root = document.DocumentElement;
			if (root.Name != "CCI")
				throw new InvalidDataException("Not a CCI: the root element is <" + root.Name + ">.");

			var chip = root.ChildNodes.OfType<XmlElement>().FirstOrDefault()
				?? throw new InvalidDataException("The CCI names no chip type.");

			switch (chip.Name)
			{
				case "MifareClassic": return new CCI(new MifareClassicInstructions());
				case "MifarePlus": return new CCI(new MifarePlusInstructions());
				case "MifareDesfire": return new CCI(new MifareDesfireInstructions());
				case "UhfGen2": return new CCI(new UhfGen2Instructions());
				case "IClass": return new CCI(new IClassInstructions());
				case "Hitag2": return new CCI(new Hitag2Instructions());
				case "ProxCard": return new CCI(new ProxCardInstructions());
				default: throw new NotSupportedException("Unknown chip type <" + chip.Name + "> in CCI.");
			}
		}
	}
}

namespace CCIParser.Chip.Classic
{
	public class MifareClassicInstructions : IEncodingInstructions
	{
	}
}

namespace CCIParser.Chip.Plus
{
	public class MifarePlusInstructions : IEncodingInstructions
	{
	}
}

namespace CCIParser.Chip.Desfire
{
	public class MifareDesfireInstructions : IEncodingInstructions
	{
	}
}

namespace CCIParser.Chip.UhfGen2
{
	public class UhfGen2Instructions : IEncodingInstructions
	{
	}
}

namespace CCIParser.Chip.IClass
{
	public class IClassInstructions : IEncodingInstructions
	{
	}
}

namespace CCIParser.Chip.ProxCard
{
	public class ProxCardInstructions : IEncodingInstructions
	{
	}
}
