// Stand-in for the maker's Data library: a file store in a blob column of a table; a file ID is the key column's value
// of the file's row. A row whose blob is NULL holds no file: GetFile answers null.
using System.Collections.Generic;
using System.IO;
using Data.DataStores;
using Data.DataStores.Querying;
using Data.DataStores.Querying.Commands;

namespace Data.FileStores
{
	public class DatabaseFileStore : FileStore
	{
		readonly IDataStore _dataStore;
		readonly Identifier _table;
		readonly string _keyColumn;
		readonly string _dataColumn;

		public DatabaseFileStore(IDataStore dataStore, Identifier table, string keyColumn, string dataColumn)
		{
			_dataStore = dataStore;
			_table = table;
			_keyColumn = keyColumn;
			_dataColumn = dataColumn;
		}

		public override Stream GetFile(string fileId)
		{
			var rows = _dataStore.SelectData(new SelectDataCommand(_table, new[] { _dataColumn }, filter: Row(fileId))).Rows;
			if (rows.Count == 0)
			{
				throw new FileStoreException(FileStoreError.ItemNotFound, _table + " " + _keyColumn + " = " + fileId);
			}
			return rows[0][0] is byte[] content ? new MemoryStream(content) : null;
		}

		public override void StoreFile(string fileId, Stream content)
		{
			var buffer = new MemoryStream();
			if (content.CanSeek)
			{
				content.Position = 0;
			}
			content.CopyTo(buffer);
			if (Update(fileId, buffer.ToArray()) == 0)
			{
				throw new FileStoreException(FileStoreError.ItemNotFound, _table + " " + _keyColumn + " = " + fileId);
			}
		}

		public override void RemoveFile(string fileId)
		{
			Update(fileId, null);
		}

		long Update(string fileId, byte[] content)
		{
			return _dataStore.UpdateData(new UpdateDataCommand(_table, new Dictionary<string, object> { { _dataColumn, content } }, Row(fileId)));
		}

		Operation Row(string fileId)
		{
			return Operation.Equal(new Identifier(_keyColumn), fileId);
		}
	}
}
