/*
 * Provides an immutable value pair and a mutable reference pair, each with a static Create helper
 * that lets the type arguments be inferred. Both compare items with the default equality
 * comparers, so null items compare equal to each other. Both hash by weighting the item hashes
 * with 31 and 17 and adding a per-type constant, with a null item hashing as 0.
 */
using System.Collections.Generic;

namespace Pelrifen {
	public static class Pair {
		public static Pair<T1, T2> Create<T1, T2>(T1 item1, T2 item2) {
			return new Pair<T1, T2>(item1, item2);
		}
	}

	public static class MutablePair {
		public static MutablePair<T1, T2> Create<T1, T2>(T1 item1, T2 item2) {
			return new MutablePair<T1, T2>(item1, item2);
		}
	}

	public struct Pair<T1, T2> : System.IEquatable<Pair<T1, T2>> {
		private readonly T1 item1;
		private readonly T2 item2;

		public Pair(T1 item1, T2 item2) {
			this.item1 = item1;
			this.item2 = item2;
		}

		public T1 Item1 {
			get { return item1; }
		}

		public T2 Item2 {
			get { return item2; }
		}

		public override bool Equals(object obj) {
			// Only a boxed Pair with the same type arguments can be equal; null and other types
			// return false.
			if (obj is Pair<T1, T2>) {
				var other = (Pair<T1, T2>)obj;
				return this.Equals(other);
			} else {
				return false;
			}
		}

		public bool Equals(Pair<T1, T2> other) {
			return EqualityComparer<T1>.Default.Equals(item1, other.item1) &&
				EqualityComparer<T2>.Default.Equals(item2, other.item2);
		}

		public override int GetHashCode() {
			int hash1 = (item1 == null) ? 0 : item1.GetHashCode();
			int hash2 = (item2 == null) ? 0 : item2.GetHashCode();
			// E.g. item hashes 2 and 3 give 2*31 + 3*17 + 9464 = 9577.
			return hash1 * 31 + hash2 * 17 + 9464;
		}

		public override string ToString() {
			return "(" + (item1 == null ? "null" : item1.ToString()) + ", " + (item2 == null ? "null" : item2.ToString()) + ")";
		}
	}

	public class MutablePair<T1, T2> : System.IEquatable<MutablePair<T1, T2>> {
		private T1 item1;
		private T2 item2;

		public MutablePair(T1 item1, T2 item2) {
			this.item1 = item1;
			this.item2 = item2;
		}

		public T1 Item1 {
			get { return item1; }
			set { item1 = value; }
		}

		public T2 Item2 {
			get { return item2; }
			set { item2 = value; }
		}

		public override bool Equals(object obj) {
			return this.Equals(obj as MutablePair<T1, T2>);
		}

		public bool Equals(MutablePair<T1, T2> other) {
			// Reference identity short-circuits. A null argument, which is also what
			// Equals(object) passes for any other type, is unequal.
			return ReferenceEquals(this, other) ||
				(
					other != null &&
					EqualityComparer<T1>.Default.Equals(item1, other.item1) &&
					EqualityComparer<T2>.Default.Equals(item2, other.item2)
				);
		}

		/// <summary>
		/// The hash follows the current items, so setting Item1 or Item2 changes it; an instance
		/// stored as a dictionary or set key has to keep its items unchanged while stored.
		/// </summary>
		public override int GetHashCode() {
			int hash1 = (item1 == null ? 0 : item1.GetHashCode());
			int hash2 = (item2 == null ? 0 : item2.GetHashCode());
			return hash1 * 31 + hash2 * 17 + 3875;
		}

		public override string ToString() {
			return "(" + (item1 == null ? "null" : item1.ToString()) + ", " + (item2 == null ? "null" : item2.ToString()) + ")";
		}
	}
}
