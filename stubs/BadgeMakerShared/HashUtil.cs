// Replacement for the maker's BadgeMakerShared library: HashUtil, which combines hash codes for GetHashCode overrides.
using System.Collections;
using System.Linq;

namespace BadgeMakerShared.Util
{
	public static class HashUtil
	{
		public static int CreateHashCode(params object[] values) => UpdateHashCode(17, values);

		/// <summary>
		/// Folds the hashes of <paramref name="values"/> into <paramref name="hash"/>, in order. A collection counts by its
		/// items; a dictionary by its entries in any order, as it is compared regardless of order.
		/// </summary>
		public static int UpdateHashCode(int hash, params object[] values)
		{
			unchecked
			{
				foreach (var value in values)
				{
					hash = hash * 31 + GetHash(value);
				}
			}

			return hash;
		}

		private static int GetHash(object value)
		{
			switch (value)
			{
				case null:
					return 0;
				case string text:
					return text.GetHashCode();
				case IDictionary dictionary:
					var hash = 0;
					foreach (DictionaryEntry entry in dictionary)
					{
						hash ^= CreateHashCode(entry.Key, entry.Value);
					}
					return hash;
				case IEnumerable items:
					return CreateHashCode(items.Cast<object>().ToArray());
				default:
					return value.GetHashCode();
			}
		}
	}
}
