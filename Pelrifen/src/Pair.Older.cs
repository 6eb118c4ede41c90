/*
 * Immutable two-item value type with the same equality rules and text form as the mutable pair. It
 * is a struct, so Equals needs no null check, and a default instance holds the default of each
 * item type.
 */
using System;
using System.Collections.Generic;

namespace Pelrifen {
	public struct Pair<T1, T2> : IEquatable<Pair<T1, T2>> {
		readonly T1 item1;
		readonly T2 item2;

		public Pair(T1 item1, T2 item2) {
			this.item1 = item1;
			this.item2 = item2;
		}

		public T1 Item1 {
			get {
				return item1;
			}
		}

		public T2 Item2 {
			get {
				return item2;
			}
		}

		public override bool Equals(object obj) {
			// Any other object is unequal, including null and a pair with different type
			// arguments.
			if (obj is Pair<T1, T2>) {
				Pair<T1, T2> p2 = (Pair<T1, T2>)obj;
				return Equals(p2);
			} else {
				return false;
			}
		}

		public bool Equals(Pair<T1, T2> other) {
			return EqualityComparer<T1>.Default.Equals(item1, other.item1) && EqualityComparer<T2>.Default.Equals(item2, other.item2);
		}

		/// <summary>
		/// Uses the same weighting as the mutable pair with offset 9464, so items hashing to 2 and
		/// 5 give 62 + 85 + 9464 = 9611.
		/// </summary>
		public override int GetHashCode() {
			int hash2 = item1 == null ? 0 : item1.GetHashCode();
			int hash1 = item2 == null ? 0 : item2.GetHashCode();

			return hash2 * 31 + hash1 * 17 + 9464;
		}

		public override string ToString() {
			return "(" + (item1 == null ? "null" : item1.ToString()) + ", " + (item2 == null ? "null" : item2.ToString()) + ")";
		}
	}
}
