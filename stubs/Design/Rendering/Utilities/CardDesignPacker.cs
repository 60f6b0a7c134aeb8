// Stand-in for the maker's card-design packer (Design.Rendering.Utilities): a zip of the design folder whose entries
// sit under the folder's name, as the product unpacks it ("<name>/<name>.scd", "<name>/Images/...").
using System.IO;
using System.IO.Compression;

namespace Design.Rendering.Utilities
{
	public static class CardDesignPacker
	{
		/// <summary>includeResources false: the .scd file alone.</summary>
		public static Stream Pack(string scdPath, bool includeResources)
		{
			string scdFile = Path.GetFullPath(scdPath), folder = Path.GetDirectoryName(scdFile), name = Path.GetFileName(folder);
			MemoryStream stream = new MemoryStream();
			using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
			{
				foreach (string file in includeResources ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories) : new[] { scdFile })
				{
					zip.CreateEntryFromFile(file, name + "/" + file.Substring(folder.Length + 1).Replace('\\', '/'));
				}
			}
			stream.Position = 0;
			return stream;
		}
	}
}
