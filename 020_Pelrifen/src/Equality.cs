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
			if (ReferenceEquals(first, second)) return true;
			if (first == null || second == null) return false;
			var counts = new Dictionary<Wrapper<T>, int>();
			foreach (var item in first)
			{
				var key = new Wrapper<T>(item);
				counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
			}
			foreach (var item in second)
			{
				var key = new Wrapper<T>(item);
				if (!counts.TryGetValue(key, out var c) || c == 0) return false;
				counts[key] = c - 1;
			}
			foreach (var c in counts.Values)
				if (c != 0) return false;
			return true;
		}

		/// <summary>
		/// Lets null elements be dictionary keys.
		/// </summary>
		private readonly struct Wrapper<T> : System.IEquatable<Wrapper<T>>
		{
			private readonly T value;
			public Wrapper(T value) { this.value = value; }
			public bool Equals(Wrapper<T> other) => EqualityComparer<T>.Default.Equals(value, other.value);
			public override bool Equals(object obj) => obj is Wrapper<T> w && Equals(w);
			public override int GetHashCode() => value == null ? 0 : value.GetHashCode();
		}
	}
}
