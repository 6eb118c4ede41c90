/*
 * Holds a set of integers in one of two forms. While intervals is null, the whole set is the
 * single interval field; otherwise the list holds every piece. Each operation branches on the
 * active form and moves to the list form when a result needs several pieces. Join then falls back
 * to the single form when the list drops to one piece or none. Copying this struct copies the list
 * reference, so copies share one list; Clone makes an independent copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen {
    public struct Int32IntervalSet {
        /// <summary>
        /// Only meaningful while intervals is null.
        /// </summary>
        private Int32Interval interval;
        /// <summary>
        /// Null in the single form; when set, it holds all the pieces and interval is ignored.
        /// </summary>
        private Int32IntervalListSet intervals;

        public Int32IntervalSet(Int32Interval interval) {
            this.interval = interval;
            this.intervals = null;
        }

        /// <summary>
        /// Tests membership by asking each piece whether it contains the point interval [value,
        /// value].
        /// </summary>
        public bool Contains(Int32 value) {
            var valueInterval = new Int32Interval(value);
            if(intervals != null) {
                return intervals.GetIntervals().Any(i => i.Contains(valueInterval));
            }
            return interval.Contains(valueInterval);
        }

        public void UnionWith(Int32Interval newInterval) {
            if(newInterval.IsEmpty) {
                return;
            }
            // In the single form, an empty set adopts the new interval and a touching one is
            // widened with |; only a disjoint addition moves the set to a list.
            if(intervals == null) {
                if(interval.IsEmpty) {
                    interval = newInterval;
                } else if(interval.Overlaps(newInterval) || interval.IsAdjacentTo(newInterval)) {
                    interval |= newInterval;
                } else {
                    intervals = new Int32IntervalListSet(interval);
                    intervals.UnionWith(newInterval);
                }
            } else {
                intervals.UnionWith(newInterval);
                Join();
            }
        }

        /// <summary>
        /// If other is in list form, this set is moved to a list too, and Join afterwards collapses
        /// it again if the merge left one piece.
        /// </summary>
        public void UnionWith(Int32IntervalSet set) {
            if(set.intervals == null) {
                UnionWith(set.interval);
                return;
            }
            if(intervals == null) {
                intervals = new Int32IntervalListSet(interval);
            }
            intervals.UnionWith(set.intervals);
            Join();
        }

		public void IntersectWith(Int32Interval newInterval) {
            // In the single form, an empty or disjoint argument collapses the set to Empty, and &
            // runs only after Overlaps succeeds. An already empty set is left as it is.
            if(intervals == null) {
                if(!interval.IsEmpty) {
					if(newInterval.IsEmpty || !interval.Overlaps(newInterval)) {
						interval = Int32Interval.Empty;
					} else {
						interval &= newInterval;
					}
				}
            } else {
                intervals.IntersectWith(newInterval);
                Join();
            }
        }

		public void IntersectWith(Int32IntervalSet set) {
            if(set.intervals == null) {
                IntersectWith(set.interval);
                return;
            }
            // Both operands must be lists for the list sweep, so the single interval is wrapped
            // first.
            if(intervals == null) {
                this.intervals = new Int32IntervalListSet(interval);
            }
            intervals.IntersectWith(set.intervals);
            this.Join();
        }

        /// <summary>
        /// The single form handles the cases whose complement is still one interval: empty and
        /// universal swap, and an interval open at one end becomes the range on its other side.
        /// Only an interval bounded at both ends, whose complement has two pieces, moves to the
        /// list form.
        /// </summary>
        public void Complement() {
            if(intervals == null) {
                if(IsEmpty) {
                    this.interval = Int32Interval.Universal;
                } else if(IsUniversal) {
                    this.interval = Int32Interval.Empty;
                } else if(Int32Value.IsNegativeInfinity(interval.LowerBound.Value)) {
                    this.interval = new Int32Interval(
                        new Int32LowerBound(interval.UpperBound.Value, !interval.UpperBound.IsInclusive),
                        new Int32UpperBound(Int32.MaxValue, false));
                } else if(Int32Value.IsPositiveInfinity(interval.UpperBound.Value)) {
                    this.interval = new Int32Interval(
                        new Int32LowerBound(Int32.MinValue, false),
                        new Int32UpperBound(interval.LowerBound.Value, !interval.LowerBound.IsInclusive));
                } else {
                    this.intervals = new Int32IntervalListSet(interval);
                    this.intervals.Complement();
                }
            } else {
                intervals.Complement();
                this.Join();
            }
        }

        public void MakeEmpty() {
            this.interval = Int32Interval.Empty;
            this.intervals = null;
        }

        /// <summary>
        /// In list form, restricting means intersecting with a half-bounded interval, so Join can
        /// collapse the result.
        /// </summary>
        public void Restrict(Int32UpperBound bound) {
            if(intervals == null) {
                this.interval = this.interval.Restrict(bound);
            } else {
				this.IntersectWith(new Int32Interval(bound));
            }
        }

        public void Restrict(Int32LowerBound bound) {
            if(intervals == null) {
                this.interval = this.interval.Restrict(bound);
            } else {
				this.IntersectWith(new Int32Interval(bound));
            }
        }

        /// <summary>
        /// Copies the list as well, because a plain struct copy would share it.
        /// </summary>
        public Int32IntervalSet Clone() {
            var result = new Int32IntervalSet(this.interval);
            if(this.intervals != null) {
                result.intervals = this.intervals.Clone();
            }
            return result;
        }

        public IEnumerable<Int32Interval> GetIntervals() {
            if(intervals != null) {
                return intervals.GetIntervals();
            }
            return new[] { interval };
        }

        /// <summary>
        /// Zero pieces become Empty and one piece moves into interval; two or more pieces leave the
        /// list in place.
        /// </summary>
        private void Join() {
            if(intervals == null) {
                return;
            }
            if(intervals.IntervalCount == 0) {
                this.interval = Int32Interval.Empty;
                this.intervals = null;
                return;
            }
            if(intervals.IntervalCount == 1) {
                this.interval = intervals.FirstInterval;
                this.intervals = null;
            }
        }

        public static implicit operator Int32IntervalSet(Int32Interval interval) {
            return new Int32IntervalSet(interval);
        }

        #region Properties
        /// <summary>
        /// Only the single form can report empty; a list-form set always counts as non-empty.
        /// </summary>
        public bool IsEmpty {
            get {
                return intervals == null && interval.IsEmpty;
            }
        }

        /// <summary>
        /// Universal means the single form with both ends testing as infinite through Int32Value.
        /// </summary>
        public bool IsUniversal {
            get {
                if(intervals == null) {
                    return Int32Value.IsNegativeInfinity(interval.LowerBound.Value) &&
                           Int32Value.IsPositiveInfinity(interval.UpperBound.Value);
                }
                return false;
            }
        }
        
        public bool IsSingleton {
            get {
                return intervals == null && interval.IsSingleton;
            }
        }

        public Int32Interval FirstInterval {
            get {
                if(intervals != null) {
                    return intervals.FirstInterval;
                }
                return interval;
            }
        }

        public Int32Interval LastInterval {
            get {
                if(intervals != null) {
                    // Finds the last piece with LINQ Last, which walks the whole list.
                    return intervals.GetIntervals().Last();
                }
                return interval;
            }
        }
        #endregion

        #region Conversion
        /// <summary>
        /// Separates the pieces with " ∪ " and writes nothing before the first one.
        /// </summary>
        public override string ToString() {
            if(!GetIntervals().Any()) {
                return "∅";
            }
            bool first = false;
            var b = new System.Text.StringBuilder();
            foreach(var currentInterval in GetIntervals()) {
                if(first) {
                    b.Append(" ∪ ");
                }
                first = true;
                b.Append(currentInterval.ToString());
            }
            return b.ToString();
        }
        #endregion

        #region Obsolete
        [Obsolete]
        public static Int32IntervalSet Empty() {
            return new Int32IntervalSet(Int32Interval.Empty);
        }

        [Obsolete]
        public static Int32IntervalSet Universal() {
            return new Int32IntervalSet(new Int32Interval(new Int32LowerBound(Int32.MinValue, false), new Int32UpperBound(Int32.MaxValue, false)));
        }

        [Obsolete]
        public static Int32IntervalSet ZeroInfinity() {
            return new Int32IntervalSet(new Int32Interval(new Int32LowerBound(0, true), new Int32UpperBound(Int32.MaxValue, false)));
        }
        #endregion
    }
}
