using System.Collections.Generic;

namespace Pelrifen
{
	/// <summary>
	/// Combines hash codes. The ordered forms depend on the order of their inputs; the unordered
	/// forms do not, so that collections equal as sets or bags hash alike.
	/// </summary>
	public static class Hashing
	{
		public static int CombineHashCodes(params int[] hashCodes)
		{
			int hash = 17;
			foreach (var h in hashCodes) hash = ExtendHashCode(hash, h);
			return hash;
		}

		public static int ExtendHashCode(this int hash, int value)
		{
			unchecked { return hash * 31 + value; }
		}

		public static int ExtendHashCode(this int hash, object value)
		{
			return ExtendHashCode(hash, value == null ? 0 : value.GetHashCode());
		}

		/// <summary>
		/// Adds one element's hash to a running unordered hash.
		/// </summary>
		public static int CombineHashCodesUnorderedSet(int state, int hashCode)
		{
			unchecked { return state + Mix(hashCode); }
		}

		public static int GetHashCodeUnorderedBag<T>(this IEnumerable<T> items)
		{
			int hash = 0;
			if (items == null) return hash;
			foreach (var item in items) hash = CombineHashCodesUnorderedSet(hash, item == null ? 0 : item.GetHashCode());
			return hash;
		}

		public static int GetHashCodeUnorderedBag<T>(params T[] items)
		{
			return GetHashCodeUnorderedBag((IEnumerable<T>)items);
		}

		public static int GetHashCodeUnorderedSet<T>(this IEnumerable<T> items)
		{
			return items == null ? 0 : GetHashCodeUnorderedBag(new HashSet<T>(items));
		}

		private static int Mix(int h)
		{
			unchecked
			{
				uint x = (uint)h;
				x ^= x >> 16;
				x *= 0x85ebca6b;
				x ^= x >> 13;
				return (int)x;
			}
		}
	}
}
