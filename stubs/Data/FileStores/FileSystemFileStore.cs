// Stand-in for the maker's Data library: a file store over a folder (the project folder, or a Connect "Path" image
// source); a file ID is a path relative to that folder.
using System;
using System.IO;

namespace Data.FileStores
{
	public class FileSystemFileStore : FileStore
	{
		readonly string _rootFolder;

		public FileSystemFileStore(string rootFolder)
		{
			_rootFolder = rootFolder;
		}

		public override Stream GetFile(string fileId)
		{
			return Run(fileId, path => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
		}

		public override void StoreFile(string fileId, Stream content)
		{
			Run(fileId, path =>
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				WriteFile(content, path);
				return path;
			});
		}

		public override void RemoveFile(string fileId)
		{
			Run(fileId, path =>
			{
				if (Directory.Exists(path))
				{
					Directory.Delete(path, true);
				}
				else if (File.Exists(path))
				{
					File.Delete(path);
				}
				return path;
			});
		}

		protected override void MoveFile(string fromFileId, string toFileId)
		{
			var from = Run(fromFileId, path => path);
			Run(toFileId, path =>
			{
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.Delete(path);
				File.Move(from, path);
				return path;
			});
		}

		T Run<T>(string fileId, Func<string, T> action)
		{
			if (!Directory.Exists(_rootFolder))
			{
				throw new FileStoreException(FileStoreError.FileStoreMountNotFound, _rootFolder);
			}
			try
			{
				return action(Path.Combine(_rootFolder, Normalize(fileId).Replace('/', Path.DirectorySeparatorChar)));
			}
			catch (PathTooLongException ex)
			{
				throw new FileStoreException(FileStoreError.FileNameTooLong, fileId, ex);
			}
			catch (DriveNotFoundException ex)
			{
				throw new FileStoreException(FileStoreError.DeviceIsNotReady, fileId, ex);
			}
			catch (IOException ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
			{
				throw new FileStoreException(FileStoreError.ItemNotFound, fileId, ex);
			}
			catch (ArgumentException ex)
			{
				throw new FileStoreException(FileStoreError.InvaildAliasPath, fileId, ex);
			}
		}
	}
}
