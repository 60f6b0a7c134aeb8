// Stand-in for the maker's Data library: the file-store error and exception (the file stores themselves are in
// this folder's other files).
using System;

namespace Data.FileStores
{
	public enum FileStoreError
	{
		ItemNotFound,
		FileStoreMountNotFound,
		DeviceIsNotReady,
		FileNameTooLong,
		InvaildAliasPath,
		FileStoreIsReadOnly
	}

	public class FileStoreException : Exception
	{
		public FileStoreException(FileStoreError error, string message, Exception innerException = null)
			: base(error + ": " + message, innerException)
		{
			Error = error;
		}

		public FileStoreError Error { get; }
	}
}
