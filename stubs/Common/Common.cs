// Replacement for the maker's Common library: zip unpacking, reader/writer lock scopes and a comparer from a delegate.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace Common
{
	public static class Archive
	{
		public static void Unpack(Stream zip, string destinationFolder)
		{
			using (var archive = new ZipArchive(zip, ZipArchiveMode.Read, true))
			{
				archive.ExtractToDirectory(destinationFolder);
			}
		}

		/// <summary>Calls <paramref name="onEntry"/> with the relative path and content of every file in the zip.</summary>
		public static void Unpack(Stream zip, Action<string, Stream> onEntry)
		{
			using (var archive = new ZipArchive(zip, ZipArchiveMode.Read, true))
			{
				foreach (var entry in archive.Entries)
				{
					if (entry.Name.Length == 0)
						continue;

					using (var stream = entry.Open())
					{
						onEntry(entry.FullName, stream);
					}
				}
			}
		}
	}

	public static class Locking
	{
		public static IDisposable Read(ReaderWriterLockSlim readerWriterLock)
		{
			readerWriterLock.EnterReadLock();
			return new Scope(readerWriterLock.ExitReadLock);
		}

		public static IDisposable Write(ReaderWriterLockSlim readerWriterLock)
		{
			readerWriterLock.EnterWriteLock();
			return new Scope(readerWriterLock.ExitWriteLock);
		}

		private sealed class Scope : IDisposable
		{
			private readonly Action _exit;

			public Scope(Action exit)
			{
				_exit = exit;
			}

			public void Dispose() => _exit();
		}
	}

	/// <summary>
	/// Compares with the given delegate. Nothing is known about the hash of what the delegate deems equal, so all hashes
	/// are equal.
	/// </summary>
	public class EqualComparer<T> : IEqualityComparer<T>
	{
		private readonly Func<T, T, bool> _equals;

		public EqualComparer(Func<T, T, bool> equals)
		{
			_equals = equals;
		}

		public bool Equals(T x, T y) => _equals(x, y);

		public int GetHashCode(T obj) => 0;
	}
}
