using System;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Well-organized data structure for an array of sets of atomic assignments.
    /// Note that this data structure does not check if the atomic assignments
    /// are indeed atomic.
    /// </summary>
    public sealed class Assignments
    {
        /// <summary>
        /// Mapping from indices to sets (possibly empty) of atomic assignments.
        /// </summary>
        private readonly Assignment[][] assignments;

        /// <summary>
        /// Constructs an array of sets of atomic assignments from a collection
        /// of atomic assignments possible having different indices.
        /// </summary>
        /// <param name="assignments">Atomic assignments possible having different indices.</param>
        public Assignments(Assignment[] assignments)
        {
            // A null array is rejected outright; an empty one gives an empty table, so the indexer
            // and both bounds properties report nothing and return zero.
            if (assignments == null)
            {
                throw new ArgumentNullException(nameof(assignments));
            }

            // An empty input must return early because the code below reads the first and last
            // elements to size the table.
            if (assignments.Length == 0)
            {
                this.assignments = new Assignment[0][];
                return;
            }

            // Sort the assignments based on their assignment index.
            Array.Sort(assignments, (a1, a2) => a1.Index.CompareTo(a2.Index));

            // At this point, the assignment arrays can already be filled
            // (as an array of length one).
            int min = assignments[0].Index;
            // The table spans every index from the lowest to the highest, with gaps left null. For
            // indices 2, 2 and 5 the length is 5 - 2 + 1 = 4, and slots 1 and 2 stay null.
            this.assignments = new Assignment[assignments[assignments.Length - 1].Index - min + 1][];

            int start = 0;
            // The loop runs one past the last element so the final group is flushed by the end ==
            // Length test without a separate step after the loop.
            for (int end = 1; end <= assignments.Length; end++)
            {
                // Because the input was sorted, equal indices sit next to each other, so a change
                // of index closes the group that began at start.
                if (end == assignments.Length || assignments[end].Index != assignments[start].Index)
                {
                    int index = assignments[start].Index - min;
                    // Each group is copied into its own array, so later changes to the caller's
                    // array do not alter the table. The caller's array itself is reordered by the
                    // sort above.
                    this.assignments[index] = new Assignment[end - start];
                    Array.Copy(assignments, start, this.assignments[index], 0, end - start);
                    start = end;
                }
            }
        }

        /// <summary>
        /// Gets the atomic assignments at a certain assignment index.
        /// </summary>
        /// <param name="index">An assignment index.</param>
        /// <returns>
        /// The set of atomic assignments at the given assignment index.
        /// </returns>
        public Assignment[] this[int index]
        {
            get
            {
                if (this.assignments.Length == 0)
                {
                    return None;
                }

                // The index is shifted by MinIndex into the zero-based table. An index outside
                // MinIndex..MaxIndex on a non-empty table throws IndexOutOfRangeException rather
                // than returning None.
                var element = this.assignments[index - this.MinIndex];
                // Gaps between used indices hold null and are reported as the shared empty array,
                // so callers never see null.
                if (element == null)
                {
                    return None;
                }

                return element;
            }
        }

        /// <summary>
        /// Gets the empty set of assignments.
        /// </summary>
        public static readonly Assignment[] None = new Assignment[0];

        /// <summary>
        /// Gets the lowest assignment index of this array of atomic assignments.
        /// </summary>
        public int MinIndex
        {
            get
            {
                if (this.assignments.Length == 0)
                {
                    return 0;
                }

                // The first and last slots are never null, because they hold the lowest and
                // highest indices, so [0] on them always finds an element.
                return this.assignments[0][0].Index;
            }
        }

        /// <summary>
        /// Gets the highest assignment index of this array of atomic assignments.
        /// </summary>
        public int MaxIndex
        {
            get
            {
                if (this.assignments.Length == 0)
                {
                    return 0;
                }

                return this.assignments[this.assignments.Length - 1][0].Index;
            }
        }
    }
}
