// Stand-in for the maker's Data library: a read-only file store on a web server; a file ID is appended to the base URL
// and fetched with HTTP GET.
using System.IO;
using System.Net;

namespace Data.FileStores
{
	public class WebServerFileStore : FileStore
	{
		readonly string _urlPrefix;

		public WebServerFileStore(string urlPrefix)
		{
			_urlPrefix = urlPrefix;
		}

		public override Stream GetFile(string fileId)
		{
			try
			{
				using (var client = new WebClient())
				{
					return new MemoryStream(client.DownloadData(_urlPrefix + fileId.Replace('\\', '/')));
				}
			}
			catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
			{
				throw new FileStoreException(FileStoreError.ItemNotFound, fileId, ex);
			}
		}

		public override void StoreFile(string fileId, Stream content)
		{
			throw new FileStoreException(FileStoreError.FileStoreIsReadOnly, _urlPrefix);
		}

		public override void RemoveFile(string fileId)
		{
			throw new FileStoreException(FileStoreError.FileStoreIsReadOnly, _urlPrefix);
		}
	}
}
