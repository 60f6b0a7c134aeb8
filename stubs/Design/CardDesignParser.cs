// Stand-in for the maker's card-design parser (Design.CardDesignParser). It reads the .scd format that this stand-in
// defines, not the maker's own:
//
// <cardDesign name="Staff" width="204" height="324" magstripe="true">   size in 96-DPI units, portrait; magstripe optional
//   <front orientation="Landscape">                                     orientation optional (Portrait)
//     <layer type="Static" />                                           type: Static or FixedLayout (Static if left out)
//     <layer type="FixedLayout">
//       <field name="Name" dataField="LastName" x="10" y="10" width="150" height="20" />   a dynamic field
//       <photo type="PassportPhoto" x="220" y="10" width="90" height="120" />          a biometric image
//     </layer>
//   </front>
//   <back>...</back>                                                    left out: the design is single-sided
//   <digitalId reference="page.svg">fields and photos</digitalId>       optional; reference optional, ".svg" makes it SVG
//   <walletPass passTypeIdentifier="pass.example" organizationName="Example" description="Staff card">
//     <field name="Name" dataField="LastName" />                        optional wallet pass and its fields
//   </walletPass>
// </cardDesign>
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Design
{
	public static class CardDesignParser
	{
		public static CardDesign Parse(string scdPath)
		{
			XElement root = XDocument.Load(scdPath).Root;
			XElement back = root.Element("back"), digitalID = root.Element("digitalId"), walletPass = root.Element("walletPass");
			string reference = (string)digitalID?.Attribute("reference");
			List<DynamicField> fields = new List<DynamicField>();
			return new CardDesign
			{
				Name = (string)root.Attribute("name"),
				CardWidth = (float)root.Attribute("width"),
				CardHeight = (float)root.Attribute("height"),
				IsSingleSided = back == null,
				HasMagstripe = (bool?)root.Attribute("magstripe") ?? false,
				FrontDocument = ParseSide(root.Element("front"), fields),
				BackDocument = ParseSide(back, fields),
				DigitalID = digitalID == null ? null : new DigitalIDComponent
				{
					Document = new DigitalIDDocument
					{
						HasReference = reference != null,
						ReferenceType = ".svg".Equals(Path.GetExtension(reference), StringComparison.OrdinalIgnoreCase) ? ReferenceType.SVG : ReferenceType.Image,
						Elements = ParseElements(digitalID, fields)
					}
				},
				WalletPass = walletPass == null ? null : new WalletPass
				{
					PassTypeIdentifier = (string)walletPass.Attribute("passTypeIdentifier"),
					OrganizationName = (string)walletPass.Attribute("organizationName"),
					Description = (string)walletPass.Attribute("description"),
					Fields = ParseElements(walletPass, fields).OfType<DynamicField>().ToArray()
				},
				DynamicFields = fields
			};
		}

		private static CardDesignDocument ParseSide(XElement side, List<DynamicField> fields)
		{
			return new CardDesignDocument
			{
				Orientation = ParseEnum(side?.Attribute("orientation"), Orientation.Portrait),
				Layers = side?.Elements("layer").Select(layer => new DesignLayer
				{
					Type = ParseEnum(layer.Attribute("type"), LayerType.Static),
					Elements = ParseElements(layer, fields)
				}).ToArray() ?? new DesignLayer[0]
			};
		}

		private static DesignElement[] ParseElements(XElement parent, List<DynamicField> fields)
		{
			return parent.Elements().Select(element =>
			{
				float Number(string name) => (float?)element.Attribute(name) ?? 0;
				DesignElement result;
				if (element.Name == "photo")
				{
					result = new BiometricImageElement { ImageType = ParseEnum(element.Attribute("type"), BiometricImageType.PassportPhoto) };
				}
				else
				{
					DynamicField field = new DynamicField { Name = (string)element.Attribute("name"), DataFieldName = (string)element.Attribute("dataField") ?? "" };
					fields.Add(field);
					result = field;
				}
				result.Bounds = new RectangleF(Number("x"), Number("y"), Number("width"), Number("height"));
				return result;
			}).ToArray();
		}

		private static T ParseEnum<T>(XAttribute attribute, T fallback) where T : struct
		{
			return attribute == null ? fallback : (T)Enum.Parse(typeof(T), attribute.Value);
		}
	}
}
