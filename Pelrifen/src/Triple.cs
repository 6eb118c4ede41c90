/*
 * Triple.Create infers the item types for a Triple<T1, T2, T3>, a struct that compares item by
 * item with each type's default comparer and prints as "(a, b, c)".
 */
using System.Collections.Generic;

namespace Pelrifen
{
	public static class Triple
	{
		public static Triple<T1, T2, T3> Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3)
		{
			return new Triple<T1, T2, T3>(item1, item2, item3);
		}
	}

	/// <summary>
	/// Immutable triple with equality by the default comparers of the item types.
	/// </summary>
	public struct Triple<T1, T2, T3> : System.IEquatable<Triple<T1, T2, T3>>
	{
		public Triple(T1 item1, T2 item2, T3 item3)
		{
			Item1 = item1;
			Item2 = item2;
			Item3 = item3;
		}

		public T1 Item1 { get; }
		public T2 Item2 { get; }
		public T3 Item3 { get; }

		public override bool Equals(object obj)
		{
			return obj is Triple<T1, T2, T3> other && Equals(other);
		}

		public bool Equals(Triple<T1, T2, T3> other)
		{
			return EqualityComparer<T1>.Default.Equals(Item1, other.Item1) && EqualityComparer<T2>.Default.Equals(Item2, other.Item2) && EqualityComparer<T3>.Default.Equals(Item3, other.Item3);
		}

		public override int GetHashCode()
		{
			// Null items hash as 0, so triples holding nulls can still be hashed and used as
			// dictionary keys.
			return Hashing.CombineHashCodes(Item1?.GetHashCode() ?? 0, Item2?.GetHashCode() ?? 0, Item3?.GetHashCode() ?? 0);
		}

		public override string ToString()
		{
			// Null items print as "null", as in "(1, null, x)".
			return "(" + (Item1?.ToString() ?? "null") + ", " + (Item2?.ToString() ?? "null") + ", " + (Item3?.ToString() ?? "null") + ")";
		}
	}
}
