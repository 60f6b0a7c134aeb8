// Stand-in for the maker's Data library: the file store interfaces and a transaction that stages
// changes in a temporary folder, applies them to its store on Commit and drops them on Dispose without Commit.
using System;
using System.Collections.Generic;
using System.IO;

namespace Data.FileStores
{
	public interface IFileStore
	{
		Stream GetFile(string fileId);
		void StoreFile(string fileId, Stream content);
		void RemoveFile(string fileId);
		IFileStoreTransaction BeginTransaction();
	}

	public interface IFileStoreTransaction : IDisposable
	{
		Stream GetFile(string fileId);
		void StoreFile(string fileId, Stream content);
		void RemoveFile(string fileId);
		void MoveFile(string fromFileId, string toFileId);
		void Commit();
	}

	public abstract class FileStore : IFileStore
	{
		public abstract Stream GetFile(string fileId);

		public abstract void StoreFile(string fileId, Stream content);

		/// <summary>Removes a file or a whole folder; nothing happens when the item does not exist.</summary>
		public abstract void RemoveFile(string fileId);

		protected virtual void MoveFile(string fromFileId, string toFileId)
		{
			using (var content = GetFile(fromFileId))
			{
				StoreFile(toFileId, content);
			}
			RemoveFile(fromFileId);
		}

		public IFileStoreTransaction BeginTransaction()
		{
			return new Transaction(this);
		}

		/// <summary>File IDs separate folders with '\' or '/'; this gives the '/' form.</summary>
		protected static string Normalize(string fileId)
		{
			return fileId.Replace('\\', '/').Trim('/');
		}

		protected static void WriteFile(Stream content, string path)
		{
			if (content.CanSeek)
			{
				content.Position = 0;
			}
			using (var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
			{
				content.CopyTo(file);
			}
		}

		sealed class Transaction : IFileStoreTransaction
		{
			readonly FileStore _store;
			readonly string _stagingFolder = Path.Combine(Path.GetTempPath(), "filestore-" + Guid.NewGuid().ToString("N"));
			// In order: a store (Staged = the staged content), a move (From set) or a removal (neither).
			readonly List<(string Id, string Staged, string From)> _changes = new List<(string, string, string)>();

			public Transaction(FileStore store)
			{
				_store = store;
			}

			public Stream GetFile(string fileId)
			{
				var id = Normalize(fileId);
				for (int i = _changes.Count - 1; i >= 0; i--)
				{
					var change = _changes[i];
					if (change.Staged != null)
					{
						if (change.Id == id)
						{
							return File.OpenRead(change.Staged);
						}
					}
					else if (IsIn(id, change.Id))
					{
						if (change.From == null)
						{
							throw new FileStoreException(FileStoreError.ItemNotFound, fileId);
						}
						id = change.From + id.Substring(change.Id.Length);
					}
					else if (change.From != null && IsIn(id, change.From))
					{
						throw new FileStoreException(FileStoreError.ItemNotFound, fileId);
					}
				}
				return _store.GetFile(id);
			}

			public void StoreFile(string fileId, Stream content)
			{
				Directory.CreateDirectory(_stagingFolder);
				var staged = Path.Combine(_stagingFolder, _changes.Count.ToString());
				WriteFile(content, staged);
				_changes.Add((Normalize(fileId), staged, null));
			}

			public void RemoveFile(string fileId)
			{
				_changes.Add((Normalize(fileId), null, null));
			}

			public void MoveFile(string fromFileId, string toFileId)
			{
				GetFile(fromFileId).Dispose();
				if (Normalize(fromFileId) != Normalize(toFileId))
				{
					_changes.Add((Normalize(toFileId), null, Normalize(fromFileId)));
				}
			}

			public void Commit()
			{
				foreach (var change in _changes)
				{
					if (change.Staged != null)
					{
						using (var content = File.OpenRead(change.Staged))
						{
							_store.StoreFile(change.Id, content);
						}
					}
					else if (change.From != null)
					{
						_store.MoveFile(change.From, change.Id);
					}
					else
					{
						_store.RemoveFile(change.Id);
					}
				}
				_changes.Clear();
			}

			public void Dispose()
			{
				_changes.Clear();
				if (Directory.Exists(_stagingFolder))
				{
					Directory.Delete(_stagingFolder, true);
				}
			}

			static bool IsIn(string id, string item)
			{
				return id == item || id.StartsWith(item + "/", StringComparison.Ordinal);
			}
		}
	}
}
