/*
 * Compares two sequences as multisets. It counts each element of the first in a dictionary,
 * subtracts one for each element of the second, and then requires every count to be back at zero.
 * Keys are wrapped so that null elements can be counted too, and the wrapper's comparer passes
 * non-null values to the caller's comparer.
 */
using System.Collections.Generic;

namespace Pelrifen
{
	public static class Equality
	{
		/// <summary>
		/// Whether two sequences hold the same elements as many times each, in any order.
		/// </summary>
		public static bool UnsequencedEquals<T>(this IEnumerable<T> first, IEnumerable<T> second)
		{
			return UnsequencedEquals(first, second, EqualityComparer<T>.Default);
		}

		public static bool UnsequencedEquals<T>(this IEnumerable<T> first, IEnumerable<T> second, IEqualityComparer<T> comparer)
		{
			// The same reference, including two nulls, is equal; exactly one null is not.
			if (ReferenceEquals(first, second)) return true;
			if (first == null || second == null) return false;
			var counts = new Dictionary<Wrapper<T>, int>(new WrapperComparer<T>(comparer));
			foreach (var item in first)
			{
				var key = new Wrapper<T>(item);
				counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
			}
			foreach (var item in second)
			{
				var key = new Wrapper<T>(item);
				// Stops early when the second holds more copies: first {a}, second {a, a} finds a
				// at count 0.
				if (!counts.TryGetValue(key, out var c) || c == 0) return false;
				counts[key] = c - 1;
			}
			// Catches what the first holds more of: first {a, a}, second {a} leaves a at count 1.
			foreach (var c in counts.Values)
				if (c != 0) return false;
			return true;
		}

		/// <summary>
		/// Lets null elements be dictionary keys.
		/// </summary>
		private readonly struct Wrapper<T>
		{
			public readonly T Value;
			public Wrapper(T value) { Value = value; }
		}

		private sealed class WrapperComparer<T> : IEqualityComparer<Wrapper<T>>
		{
			private readonly IEqualityComparer<T> comparer;
			public WrapperComparer(IEqualityComparer<T> comparer) { this.comparer = comparer; }
			/// <summary>
			/// Null matches only null, so the caller's comparer never sees a null.
			/// </summary>
			public bool Equals(Wrapper<T> x, Wrapper<T> y) => x.Value == null ? y.Value == null : y.Value != null && comparer.Equals(x.Value, y.Value);
			public int GetHashCode(Wrapper<T> w) => w.Value == null ? 0 : comparer.GetHashCode(w.Value);
		}
	}
}
