/*
 * Holds two values that can be reassigned after construction, with value equality over both items
 * through the default comparers. Because the hash is computed from the current items, it changes
 * whenever either item is set.
 */
using System;
using System.Collections.Generic;

namespace Pelrifen {
	public class MutablePair<T1, T2> : IEquatable<MutablePair<T1, T2>> {
		T1 item1;
		T2 item2;

		public MutablePair(T1 item1, T2 item2) {
			this.item1 = item1;
			this.item2 = item2;
		}

		public T1 Item1 {
			get {
				return item1;
			}

			set {
				item1 = value;
			}
		}

		public T2 Item2 {
			get {
				return item2;
			}

			set {
				item2 = value;
			}
		}

		public override bool Equals(object obj) {
			return Equals(obj as MutablePair<T1, T2>);
		}

		public bool Equals(MutablePair<T1, T2> other) {
			// A pair equals itself, equals no null, and otherwise equals another pair only when
			// both items match under the default comparers.
			return ReferenceEquals(this, other)
				|| (other != null)
				&& EqualityComparer<T1>.Default.Equals(Item1, other.Item1)
				&& EqualityComparer<T2>.Default.Equals(Item2, other.Item2);
		}

		/// <summary>
		/// A null item counts as 0. For example, items hashing to 2 and 5 give 2*31 + 5*17 + 3875 =
		/// 4022.
		/// </summary>
		public override int GetHashCode() {
			int hash2 = item1 == null ? 0 : item1.GetHashCode();
			int hash1 = item2 == null ? 0 : item2.GetHashCode();

			return hash2 * 31 + hash1 * 17 + 3875;
		}

		public override string ToString() {
			return "(" + (item1 == null ? "null" : item1.ToString()) + ", " + (item2 == null ? "null" : item2.ToString()) + ")";
		}
	}
}
