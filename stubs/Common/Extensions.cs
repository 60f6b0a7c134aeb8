// Replacement for the maker's Common.Extensions and Common.IO helpers: batching, dictionary and stream comparison,
// reading a stream to bytes, parsing database values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Common.Extensions
{
	public static class CollectionExtensions
	{
		/// <summary>Splits the sequence into consecutive batches of at most <paramref name="size"/> items.</summary>
		public static IEnumerable<IEnumerable<T>> GetBatches<T>(this IEnumerable<T> source, int size)
		{
			var batch = new List<T>(size);
			foreach (var item in source)
			{
				batch.Add(item);
				if (batch.Count == size)
				{
					yield return batch;
					batch = new List<T>(size);
				}
			}

			if (batch.Count > 0)
				yield return batch;
		}

		/// <summary>True if both dictionaries hold the same keys with equal values.</summary>
		public static bool DictionaryEqual<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, IReadOnlyDictionary<TKey, TValue> other)
		{
			if (ReferenceEquals(dictionary, other))
				return true;
			if (dictionary == null || other == null || dictionary.Count != other.Count)
				return false;

			return dictionary.All(pair => other.TryGetValue(pair.Key, out var value) && Equals(pair.Value, value));
		}
	}

	public static class StreamExtensions
	{
		/// <summary>Reads the stream from its position to its end.</summary>
		public static byte[] ToArray(this Stream stream)
		{
			using (var memoryStream = new MemoryStream())
			{
				stream.CopyTo(memoryStream);
				return memoryStream.ToArray();
			}
		}
	}

	public static class Parser
	{
		/// <summary>Reads a database value (any integer or decimal type, or its invariant text) as a long.</summary>
		public static long ParseInt64(object value) => Convert.ToInt64(value, CultureInfo.InvariantCulture);
	}
}

namespace Common.IO
{
	public static class StreamContentExtensions
	{
		/// <summary>
		/// True if both streams hold the same bytes, compared from their beginnings where they can seek; false if
		/// <paramref name="other"/> is null. Leaves <paramref name="stream"/> at its beginning when it can seek.
		/// </summary>
		public static bool IsContentEqual(this Stream stream, Stream other)
		{
			if (other == null)
				return false;

			if (stream.CanSeek)
				stream.Position = 0;
			if (other.CanSeek)
				other.Position = 0;

			try
			{
				if (stream.CanSeek && other.CanSeek && stream.Length != other.Length)
					return false;

				int b;
				do
				{
					b = stream.ReadByte();
					if (b != other.ReadByte())
						return false;
				}
				while (b != -1);

				return true;
			}
			finally
			{
				if (stream.CanSeek)
					stream.Position = 0;
			}
		}
	}
}
