/*
 * Stores a set of numbers as a linked list of non-overlapping intervals in ascending order and
 * changes it in place. UnionWith walks to the first node that overlaps or touches the new interval
 * and widens it with |. It then absorbs any later nodes the widened node now reaches; an interval
 * that touches nothing is inserted before the first node above it, or appended. IntersectWith
 * sweeps this list against another sorted sequence, splitting nodes with & and SubtractBelow.
 * Complement rebuilds the list from the gaps between neighbouring nodes. Both classes repeat the
 * same algorithms, with Int32.MinValue and Int32.MaxValue as the outer bounds in one and the
 * infinities in the other.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Pelrifen {
    public sealed class Int32IntervalListSet {
        /// <summary>
        /// Kept ascending and non-overlapping; every operation below walks it in order and depends
        /// on that.
        /// </summary>
        private LinkedList<Int32Interval> intervals;

        public Int32IntervalListSet() {
            intervals = new LinkedList<Int32Interval>();
        }

        /// <summary>
        /// Stores the interval as given, even when it is empty.
        /// </summary>
        public Int32IntervalListSet(Int32Interval interval) {
            intervals = new LinkedList<Int32Interval>();
            intervals.AddFirst(interval);
        }

        /// <summary>
        /// Adopts the given list without copying it; Clone passes in a fresh copy, so the two sets
        /// never share nodes.
        /// </summary>
        private Int32IntervalListSet(LinkedList<Int32Interval> intervals) {
            this.intervals = intervals;
        }

        public void UnionWith(Int32Interval interval) {
            // Skipping empty input keeps empty intervals out of the list.
            if(interval.IsEmpty) {
                return;
            }
            // Stops at the first node that overlaps or touches the interval. If a node lies wholly
            // above the interval first, the interval is inserted before it, since sorted order
            // means no later node can touch it.
            var current = intervals.First;
            while(current != null) {
                if(current.Value.Overlaps(interval)) {
                    break;
                }
                if(current.Value.IsAdjacentTo(interval)) {
                    break;
                }
                if(current.Value.LowerBound > interval.UpperBound) {
                    intervals.AddBefore(current, interval);
                    return;
                }
                current = current.Next;
            }
            // Reaching the end means the interval lies above every node.
            if(current == null) {
                intervals.AddLast(interval);
                return;
            }
            // Widening can make this node reach its successors, so the loop absorbs them one by
            // one until a gap remains.
            current.Value |= interval;
            var next = current.Next;
            while(next != null &&
                  (current.Value.Overlaps(next.Value) || current.Value.IsAdjacentTo(next.Value))) {
                current.Value |= next.Value;
                var temp = next.Next;
                intervals.Remove(next);
                next = temp;
            }
        }

        public void UnionWith(Int32IntervalListSet other) {
            // Adds other's pieces one at a time; other is only read.
            foreach(var otherInterval in other.intervals) {
                UnionWith(otherInterval);
            }
        }

        public void IntersectWith(Int32Interval interval) {
            // An empty argument clears the set at once; otherwise the sweep runs with a
            // one-element sequence.
            if(interval.IsEmpty) {
                intervals.Clear();
                return;
            }
            IntersectWith(new[] { interval });
        }

		public void IntersectWith(Int32IntervalListSet other) {
			this.IntersectWith(other.intervals);
		}

		/// <summary>
		/// Sweeps both sorted sequences together. A node ending before the current other interval
		/// is removed. A node reaching into it gets the overlap inserted before it, and the node
		/// keeps only its part above that interval, which may meet later ones. When a node starts
		/// above the other interval, the enumerator moves on. Once the other sequence runs out,
		/// every remaining node is removed.
		/// </summary>
		private void IntersectWith(IEnumerable<Int32Interval> otherIntervals) {
			var current = this.intervals.First;
			var otherCurrent = otherIntervals.GetEnumerator();
			var valid = otherCurrent.MoveNext();
			while(current != null) {
				if(valid && current.Value.UpperBound >= otherCurrent.Current.LowerBound) {
					if(current.Value.LowerBound <= otherCurrent.Current.UpperBound) {
						// Inserting before current keeps the order, because the overlap lies below
						// the remainder that stays in current.
						this.intervals.AddBefore(current, current.Value & otherCurrent.Current);
						current.Value = current.Value.SubtractBelow(otherCurrent.Current);
						if(current.Value.IsEmpty) {
							var temp = current;
							current = current.Next;
							this.intervals.Remove(temp);
						}
					} else {
						valid = otherCurrent.MoveNext();
					}
				} else {
					// This node ends before the current other interval, or nothing of the other
					// sequence remains, so no part of the node survives.
					var temp = current;
					current = current.Next;
					this.intervals.Remove(temp);
				}
			}
		}

        /// <summary>
        /// Builds a new list of gaps: before the first node, between each pair of neighbours, and
        /// after the last node. Each boundary's flag is flipped, so a point falls in exactly one of
        /// the set or its complement. An empty set becomes the full range.
        /// </summary>
        public void Complement() {
            var lowerBound = new Int32LowerBound(Int32.MinValue, false);
            var upperBound = new Int32UpperBound(Int32.MaxValue, false);
            var newIntervals = new LinkedList<Int32Interval>();
            if(intervals.Count == 0) {
                newIntervals.AddFirst(new Int32Interval(lowerBound, upperBound));
            } else {
                var current = intervals.First;
                // The leading gap is left out when the first node already starts at the outer
                // lower bound.
                if(current.Value.LowerBound > lowerBound) {
                    newIntervals.AddLast(new Int32Interval(lowerBound, new Int32UpperBound(current.Value.LowerBound.Value, !current.Value.LowerBound.IsInclusive)));
                }
                while(current.Next != null) {
                    newIntervals.AddLast(new Int32Interval(
                        new Int32LowerBound(current.Value.UpperBound.Value, !current.Value.UpperBound.IsInclusive),
                        new Int32UpperBound(current.Next.Value.LowerBound.Value, !current.Next.Value.LowerBound.IsInclusive)));
                    current = current.Next;
                }
                current = intervals.Last;
                if(current.Value.UpperBound < upperBound) {
                    newIntervals.AddLast(new Int32Interval(
                        new Int32LowerBound(current.Value.UpperBound.Value, !current.Value.UpperBound.IsInclusive),
                        upperBound));
                }
            }
            this.intervals = newIntervals;
        }

        /// <summary>
        /// Closes each exclusive upper end below the maximum. When the closed end equals the next
        /// node's lower value, the two nodes are fused and the same node is checked again, because
        /// the fused upper end may itself be exclusive.
        /// </summary>
        public void UpwardClose() {
            int max = Int32.MaxValue;
            var current = intervals.First;
            while(current != null) {
                if(current.Value.UpperBound.IsInclusive == false) {
                    if(current.Value.UpperBound.Value < max) {
                        current.Value = new Int32Interval(current.Value.LowerBound, new Int32UpperBound(current.Value.UpperBound.Value, true));
                        if(current.Next != null && current.Value.UpperBound.Value == current.Next.Value.LowerBound.Value) {
                            current.Value = new Int32Interval(current.Value.LowerBound, current.Next.Value.UpperBound);
                            intervals.Remove(current.Next);
                            //Join with next and continue
                            continue;
                        }
                    }
                }
                current = current.Next;
            }
        }

        public Int32IntervalListSet Clone() {
            // Copies the list, so the clone and this set can change independently.
            return new Int32IntervalListSet(new LinkedList<Int32Interval>(intervals));
        }

        /// <summary>
        /// Returns the live list, not a copy; changing the set while enumerating it makes the
        /// LinkedList enumerator throw.
        /// </summary>
        public IEnumerable<Int32Interval> GetIntervals() {
            return intervals;
        }

        /// <summary>
        /// Throws on an empty set, because First is then null.
        /// </summary>
        public Int32Interval FirstInterval {
            get {
                return this.intervals.First.Value;
            }
        }

        public int IntervalCount {
            get {
                return this.intervals.Count;
            }
        }

        [Conditional("DEBUG")]
        private void CheckInvariants() {
            if(intervals.Count == 0) {
                return;
            }
            var current = this.intervals.First;
            while(current.Next != null) {
                current = current.Next;
            }
        }
    }

    /// <summary>
    /// Runs the same algorithms over DoubleInterval, with exclusive −∞ and +∞ as the outer bounds.
    /// </summary>
    public sealed class DoubleIntervalListSet {
        private LinkedList<DoubleInterval> intervals;

        public DoubleIntervalListSet() {
            intervals = new LinkedList<DoubleInterval>();
        }

        public DoubleIntervalListSet(DoubleInterval interval) {
            intervals = new LinkedList<DoubleInterval>();
            intervals.AddFirst(interval);
        }

        private DoubleIntervalListSet(LinkedList<DoubleInterval> intervals) {
            this.intervals = intervals;
        }

        public void UnionWith(DoubleInterval interval) {
            if(interval.IsEmpty) {
                return;
            }
            var current = intervals.First;
            while(current != null) {
                if(current.Value.Overlaps(interval)) {
                    break;
                }
                if(current.Value.IsAdjacentTo(interval)) {
                    break;
                }
                if(current.Value.LowerBound > interval.UpperBound) {
                    intervals.AddBefore(current, interval);
                    return;
                }
                current = current.Next;
            }
            if(current == null) {
                intervals.AddLast(interval);
                return;
            }
            // For example, with [0,1],[4,5],[7,9] and the new interval [3,7], the scan matches
            // [4,5] and widens it to [3,7]. That now overlaps [7,9] and absorbs it, giving
            // [0,1],[3,9].
            current.Value |= interval;
            var next = current.Next;
            while(next != null &&
                  (current.Value.Overlaps(next.Value) || current.Value.IsAdjacentTo(next.Value))) {
                current.Value |= next.Value;
                var temp = next.Next;
                intervals.Remove(next);
                next = temp;
            }
        }

        public void UnionWith(DoubleIntervalListSet other) {
            foreach(var otherInterval in other.intervals) {
                UnionWith(otherInterval);
            }
        }

		public void IntersectWith(DoubleInterval interval) {
			// An empty argument clears the set; otherwise the merge sweep below does the work.
			if(interval.IsEmpty) {
				intervals.Clear();
				return;
			}
			this.IntersectWith(new[] { interval });
		}

		public void IntersectWith(DoubleIntervalListSet other) {
			this.IntersectWith(other.intervals);
		}

		private void IntersectWith(IEnumerable<DoubleInterval> otherIntervals) {
			var current = this.intervals.First;
			var otherCurrent = otherIntervals.GetEnumerator();
			bool valid = otherCurrent.MoveNext();
			while(current != null) {
				// A node is removed when it ends below the current other interval or when the
				// other sequence is exhausted.
				if(valid && current.Value.UpperBound >= otherCurrent.Current.LowerBound) {
					if(current.Value.LowerBound <= otherCurrent.Current.UpperBound) {
						// The overlap goes before current, and current keeps only its part above
						// the other interval.
						this.intervals.AddBefore(current, current.Value & otherCurrent.Current);
						current.Value = current.Value.SubtractBelow(otherCurrent.Current);
						if(current.Value.IsEmpty) {
							var temp = current;
							current = current.Next;
							this.intervals.Remove(temp);
						}
					} else {
						valid = otherCurrent.MoveNext();
					}
				} else {
					var temp = current;
					current = current.Next;
					this.intervals.Remove(temp);
				}
			}
		}

		/// <summary>
		/// For example, [1,2),[5,8] complements to (−∞,1), [2,5) and (8,+∞). The leading gap ends
		/// exclusive at 1, the middle gap starts inclusive at 2 and ends exclusive at 5, and the
		/// tail starts exclusive at 8.
		/// </summary>
		public void Complement() {
            var lowerBound = new DoubleLowerBound(Double.NegativeInfinity, false);
            var upperBound = new DoubleUpperBound(Double.PositiveInfinity, false);
            var newIntervals = new LinkedList<DoubleInterval>();
            if(intervals.Count == 0) {
                newIntervals.AddFirst(new DoubleInterval(lowerBound, upperBound));
            } else {
                var current = intervals.First;
                if(current.Value.LowerBound > lowerBound) {
                    newIntervals.AddLast(new DoubleInterval(lowerBound, new DoubleUpperBound(current.Value.LowerBound.Value, !current.Value.LowerBound.IsInclusive)));
                }
                while(current.Next != null) {
                    newIntervals.AddLast(new DoubleInterval(
                        new DoubleLowerBound(current.Value.UpperBound.Value, !current.Value.UpperBound.IsInclusive),
                        new DoubleUpperBound(current.Next.Value.LowerBound.Value, !current.Next.Value.LowerBound.IsInclusive)));
                    current = current.Next;
                }
                current = intervals.Last;
                if(current.Value.UpperBound < upperBound) {
                    newIntervals.AddLast(new DoubleInterval(
                        new DoubleLowerBound(current.Value.UpperBound.Value, !current.Value.UpperBound.IsInclusive),
                        upperBound));
                }
            }
            this.intervals = newIntervals;
        }

        /// <summary>
        /// For example, [0,1),[1,2) first becomes [0,1]. Its end equals the next lower value 1, so
        /// the nodes fuse into [0,2), which is rechecked and closed to [0,2].
        /// </summary>
        public void UpwardClose() {
            double max = Double.PositiveInfinity;
            var current = intervals.First;
            while(current != null) {
                if(current.Value.UpperBound.IsInclusive == false) {
                    if(current.Value.UpperBound.Value < max) {
                        current.Value = new DoubleInterval(
							current.Value.LowerBound,
							new DoubleUpperBound(current.Value.UpperBound.Value, true));
                        if(current.Next != null && current.Value.UpperBound.Value == current.Next.Value.LowerBound.Value) {
							current.Value = new DoubleInterval(current.Value.LowerBound, current.Next.Value.UpperBound);
                            intervals.Remove(current.Next);
                            //Join with next and continue
                            continue;
                        }
                    }
                }
                current = current.Next;
            }
        }

        public DoubleIntervalListSet Clone() {
            // DoubleInterval is a struct, so copying the list also copies every interval value.
            return new DoubleIntervalListSet(new LinkedList<DoubleInterval>(intervals));
        }

        public IEnumerable<DoubleInterval> GetIntervals() {
            return intervals;
        }

        public DoubleInterval FirstInterval {
            get {
                return intervals.First.Value;
            }
        }

        public int IntervalCount {
            get {
                return intervals.Count;
            }
        }

        [Conditional("DEBUG")]
        private void CheckInvariants() {
            if(intervals.Count == 0) {
                return;
            }
            var current = this.intervals.First;
            while(current.Next != null) {
                current = current.Next;
            }
        }
    }
}
