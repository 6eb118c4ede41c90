/*
 * Represents a set of doubles as a union of intervals, stored either as one DoubleInterval or,
 * once disjoint pieces appear, as a DoubleIntervalListSet. Each mutator works on whichever form is
 * active. After list-form operations, Join folds a list of zero or one piece back into the single
 * field, so the list form normally holds two or more pieces. The struct holds the list set by
 * reference, so plain assignment leaves two copies sharing and mutating one list; Clone gives the
 * copy its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pelrifen {
	public struct DoubleIntervalSet {
		public DoubleIntervalSet(DoubleInterval interval) {
			this.interval = interval;
			this.intervals = null;
		}

		/// <summary>
		/// This field holds the whole set whenever intervals is null; while intervals is set, the
		/// queries read the list instead.
		/// </summary>
		private DoubleInterval interval;	// Used when intervals == null
		private DoubleIntervalListSet intervals;

		/// <summary>
		/// Wraps the value in a point interval so one containment test serves both storage forms.
		/// </summary>
		public bool Contains(double value) {
			var valueInterval = new DoubleInterval(value);
			if (intervals != null) {
				return intervals.GetIntervals().Any(i => i.Contains(valueInterval));
			} else {
				return interval.Contains(valueInterval);
			}
		}

		/// <summary>
		/// Empty inputs are ignored. In single form, an overlapping or adjacent interval is merged
		/// into one with |. A disjoint one, e.g. [5,6] added to [0,1], moves the set into list form
		/// holding both pieces.
		/// </summary>
		public void UnionWith(DoubleInterval newInterval) {
			if (newInterval.IsEmpty) return;
			if (this.intervals == null) {
				if (interval.IsEmpty) {
					this.interval = newInterval;
				} else if (interval.Overlaps(newInterval) || interval.IsAdjacentTo(newInterval)) {
					interval |= newInterval;
				} else {
					intervals = new DoubleIntervalListSet(interval);
					intervals.UnionWith(newInterval);
				}
			} else {
				intervals.UnionWith(newInterval);
				Join();
			}
		}

		/// <summary>
		/// A single-form argument goes through the interval overload. Otherwise this set is
		/// promoted to list form before the list union, and Join tidies the result.
		/// </summary>
		public void UnionWith(DoubleIntervalSet set) {
			if (set.intervals == null) {
				UnionWith(set.interval);
			} else {
				if (intervals == null) intervals = new DoubleIntervalListSet(interval);
				intervals.UnionWith(set.intervals);
				Join();
			}
		}

		/// <summary>
		/// An empty set stays empty in single form, and an empty or non-overlapping argument
		/// empties it, so &amp; is applied only to overlapping intervals.
		/// </summary>
		public void IntersectWith(DoubleInterval newInterval) {
			if (intervals == null) {
				if (!interval.IsEmpty) {
					if (newInterval.IsEmpty || !interval.Overlaps(newInterval)) {
						interval = DoubleInterval.Empty;
					} else {
						interval &= newInterval;
					}
				}
			} else {
				intervals.IntersectWith(newInterval);
				Join();
			}
		}

		public void IntersectWith(DoubleIntervalSet set) {
			if (set.intervals == null) {
				IntersectWith(set.interval);
			} else {
				if (intervals == null) intervals = new DoubleIntervalListSet(interval);
				intervals.IntersectWith(set.intervals);
				Join();
			}
		}

		/// <summary>
		/// In single form, a ray from negative infinity flips into a ray to positive infinity that
		/// starts at the old upper bound with its inclusiveness inverted, e.g. (-∞, 3] becomes (3,
		/// ∞); the opposite ray flips the same way. A bounded interval's complement has two pieces,
		/// so it is handed to a list set.
		/// </summary>
		public void Complement() {
			if (intervals == null) {
				if (IsEmpty) {
					interval = DoubleInterval.Universal;
				} else if (IsUniversal) {
					interval = DoubleInterval.Empty;
				} else if (DoubleValue.IsNegativeInfinity(interval.LowerBound.Value)) {
					interval = new DoubleInterval(
						new DoubleLowerBound(interval.UpperBound.Value, !interval.UpperBound.IsInclusive),
						new DoubleUpperBound(double.PositiveInfinity, false));
				} else if (DoubleValue.IsPositiveInfinity(interval.UpperBound.Value)) {
					interval = new DoubleInterval(
						new DoubleLowerBound(double.NegativeInfinity, false),
						new DoubleUpperBound(interval.LowerBound.Value, !interval.LowerBound.IsInclusive));
				} else {
					intervals = new DoubleIntervalListSet(interval);
					intervals.Complement();
				}
			} else {
				intervals.Complement();
				Join();
			}
		}

		/// <summary>
		/// Also drops the list set, returning to single form.
		/// </summary>
		public void MakeEmpty() {
			this.interval = DoubleInterval.Empty;
			this.intervals = null;
		}

		/// <summary>
		/// List form intersects with the half-infinite interval built from the bound, which also
		/// runs Join; the lower-bound overload works the same way.
		/// </summary>
		public void Restrict(DoubleUpperBound bound) {
			if (intervals == null) {
				this.interval = interval.Restrict(bound);
			} else {
				this.IntersectWith(new DoubleInterval(bound));
			}
		}

		public void Restrict(DoubleLowerBound bound) {
			if (intervals == null) {
				this.interval = interval.Restrict(bound);
			} else {
				this.IntersectWith(new DoubleInterval(bound));
			}
		}

		/// <summary>
		/// The copy starts from the single field and, in list form, receives a clone of the list
		/// set rather than sharing it.
		/// </summary>
		public DoubleIntervalSet Clone() {
			var other = new DoubleIntervalSet(interval);
			if (intervals != null) {
				other.intervals = intervals.Clone();
			}
			return other;
		}

		/// <summary>
		/// In single form this yields one interval even when that interval is empty.
		/// </summary>
		public IEnumerable<DoubleInterval> GetIntervals() {
			if (intervals != null) {
				return intervals.GetIntervals();
			} else {
				return new[] { interval };
			}
		}

		/// <summary>
		/// Zero pieces become the empty interval and one piece moves back into the single field;
		/// two or more leave list form in place.
		/// </summary>
		private void Join() {
			if (intervals == null) return;
			if (intervals.IntervalCount == 0) {
				this.interval = DoubleInterval.Empty;
				this.intervals = null;
			} else if (intervals.IntervalCount == 1) {
				this.interval = intervals.FirstInterval;
				this.intervals = null;
			}
		}

		public static implicit operator DoubleIntervalSet(DoubleInterval interval) {
			return new DoubleIntervalSet(interval);
		}

		public bool IsEmpty {
			// A list-form set counts as non-empty, relying on Join having collapsed an empty list.
			get { return intervals == null ? interval.IsEmpty : false; }
		}

		/// <summary>
		/// Only single form can be universal; both bounds must be infinite, whatever their
		/// inclusiveness.
		/// </summary>
		public bool IsUniversal {
			get {
				return intervals == null &&
					DoubleValue.IsNegativeInfinity(interval.LowerBound.Value) &&
					DoubleValue.IsPositiveInfinity(interval.UpperBound.Value);
			}
		}

		public bool IsSingleton {
			get { return intervals == null ? interval.IsSingleton : false; }
		}

		public DoubleInterval FirstInterval {
			get { return intervals == null ? interval : intervals.FirstInterval; }
		}

		public DoubleInterval LastInterval {
			get { return intervals == null ? interval : intervals.GetIntervals().Last(); }
		}

		public override string ToString() {
			if (!GetIntervals().Any()) return "∅";

			// first is set once the first interval is written, so " ∪ " separates every later
			// interval from the one before.
			bool first = false;
			StringBuilder sb = new StringBuilder();
			foreach (var i in GetIntervals()) {
				if (first) sb.Append(" ∪ ");
				first = true;
				sb.Append(i.ToString());
			}
			return sb.ToString();
		}

		[Obsolete]
		public static DoubleIntervalSet Empty() {
			return new DoubleIntervalSet(DoubleInterval.Empty);
		}

		[Obsolete]
		public static DoubleIntervalSet Universal() {
			return new DoubleIntervalSet(new DoubleInterval(
				new DoubleLowerBound(double.NegativeInfinity, false),
				new DoubleUpperBound(double.PositiveInfinity, false)));
		}

		[Obsolete]
		public static DoubleIntervalSet ZeroInfinity() {
			return new DoubleIntervalSet(new DoubleInterval(
				new DoubleLowerBound(0, true),
				new DoubleUpperBound(double.PositiveInfinity, false)));
		}
	}
}
