// Stand-in for the maker's Apple Wallet pass generator (Design.Wallet): a zip holding only pass.json, with the design's
// wallet-pass fields filled in through the product's data callback. It is not signed and has no images.
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Design.Rendering;
using Newtonsoft.Json.Linq;

namespace Design.Wallet
{
	public static class WalletPassGenerator
	{
		public static Stream CreateWalletPass(CardDesign design, string serialNumber, string teamIdentifier, ICardDesignResourceLoader loader)
		{
			WalletPass pass = design.WalletPass;
			JObject json = new JObject
			{
				["formatVersion"] = 1,
				["passTypeIdentifier"] = pass.PassTypeIdentifier,
				["serialNumber"] = serialNumber,
				["teamIdentifier"] = teamIdentifier,
				["organizationName"] = pass.OrganizationName,
				["description"] = pass.Description,
				["generic"] = new JObject
				{
					["primaryFields"] = new JArray(pass.Fields.Select(field => new JObject
					{
						["key"] = field.Name,
						["label"] = field.Name,
						["value"] = Convert.ToString(loader.ResolveData(field), CultureInfo.InvariantCulture)
					}))
				}
			};
			MemoryStream stream = new MemoryStream();
			using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
			using (StreamWriter writer = new StreamWriter(zip.CreateEntry("pass.json").Open()))
			{
				writer.Write(json.ToString());
			}
			stream.Position = 0;
			return stream;
		}
	}
}
