/*
 * Represents a clock zone as a difference bound matrix: a flat int array where entry (i, j) bounds
 * x_i - x_j, index 0 is a reference clock fixed at zero, and one trailing slot holds the clock
 * count. Each entry is value << 1 with the low bit set for ≤ and clear for <, so plain integer
 * order matches tightness. Zone operations mostly end by re-closing the matrix through the
 * MakeCanonical pivots, which mark emptiness in entry 0. The SelectRegion methods pin each clock
 * to an integer or open unit interval, then pick clock differences at random. Struct copies share
 * arrays unless made through CopyTo or CopyOver.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

using Pelrifen.Modularity;

namespace Pelrifen.Exploration
{
    /// <summary>
    /// DBM value for conjunctive upper and lower bounds on clocks and clock differences.
    /// </summary>
    public struct DifferenceBoundMatrix
    {
        /// <summary>
        /// Upper bound on entry value that is not considered infinitely large.
        /// </summary>
        /// <remarks>
        /// Chosen such that no overflow occurs when <see cref="AddFiniteEntries(int, int)"/>
        /// or <see cref="AddEntries(int, int)"/> is called on a two entries that are not
        /// infinitely large.
        /// </remarks>
        private const int LessThanInfinity = 0x7FFFFFFE;

        /// <summary>
        /// Entry that corresponds to the constraint x - x <= 0.
        /// </summary>
        private const int LessOrEqualThanZero = 0x00000001;

        /// <summary>
        /// Special entry indicating the zone is infeasible.
        /// </summary>
        private const int Inconsistent = unchecked((int) 0x80000000);

        /// <summary>
        /// Maximum value for each clock as used in clock normalisation.
        /// </summary>
        private readonly int[] maxClockValues;

        /// <summary>
        /// Matrix entries.
        /// </summary>
        /// <remarks>
        /// Entries c_{i j} are stored in row major order, that is, c_{i ⨉ n + j}.
        /// An extra field is present at the end of the array, which stores the number
        /// of clocks of the DBM in the low 31 bits, and a flag whether diagonal
        /// constraints are supported is stored in the most significant bit.
        /// </remarks>
        private readonly int[] matrix;

        /// <summary>
        /// Creates a new DBM.
        /// </summary>
        /// <param name="maxClockValues">Maximum clock values to use during normalisation.</param>
        /// <param name="initialValue">The starting value.</param>
        /// <param name="supportDiagonals">Whether to support diagonal constraints.</param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="maxClockValues"/> is <see langword="null"/>.</exception>
        public DifferenceBoundMatrix(
            [NotNull] int[] maxClockValues,
            InitialDBMValue initialValue,
            bool supportDiagonals
        ) {
            if (maxClockValues == null) { throw new ArgumentNullException("maxClockValues"); }
            if (supportDiagonals) { throw new NotImplementedException(); }

            this.maxClockValues = maxClockValues;

            // The count includes the reference clock at index 0, so a DBM over k clocks is (k + 1)
            // by (k + 1); the checked addition throws OverflowException rather than wrapping.
            var numberOfClocks = checked(maxClockValues.Length + 1);

            // n * n entries in row-major order plus one header slot; GetEntry and ClockCount both
            // depend on this layout.
            matrix = new int[numberOfClocks * numberOfClocks + 1];
            matrix[matrix.Length - 1] =
                (numberOfClocks | (supportDiagonals ? unchecked((int) 0x80000000) : 0));

            // Both initialisers overwrite entry 0, so a fresh matrix never starts with the empty
            // marker.
            if (initialValue == InitialDBMValue.Zero) {
                MakeZero();
            }
            else {
                MakePositiveUniversal();
            }
        }


        /// <summary>
        /// Wraps the given arrays without copying them; CopyTo passes a freshly copied matrix but
        /// shares maxClockValues.
        /// </summary>
        private DifferenceBoundMatrix(int[] maxClockValues, int[] matrix) {
            this.maxClockValues = maxClockValues;
            this.matrix = matrix;
        }

        /// <summary>
        /// Allocates a new entry array, so later changes to either DBM do not affect the other; the
        /// maxClockValues array stays shared by reference.
        /// </summary>
        public void CopyTo(out DifferenceBoundMatrix other) {
            int[] matrix = new int[this.matrix.Length];

            Array.Copy(this.matrix, matrix, this.matrix.Length);

            other = new DifferenceBoundMatrix(maxClockValues, matrix);
        }

        /// <summary>
        /// When both DBMs share the same maxClockValues array their matrices have the same length,
        /// so entries are copied into other's existing array without allocating; otherwise CopyTo
        /// replaces other with a new array.
        /// </summary>
        public void CopyOver(ref DifferenceBoundMatrix other) {
            if (!object.ReferenceEquals(other.maxClockValues, maxClockValues)) {
                CopyTo(out other);
            } else {
                Array.Copy(matrix, other.matrix, matrix.Length);
            }
        }

        /// <summary>
        /// Sets every diagonal entry to (0, ≤) and every other entry, including row 0, to
        /// unbounded. This also clears the empty marker because entry 0 is rewritten.
        /// </summary>
        public void MakePositiveUniversal() {
            for (int i = 0; i < ClockCount; i++) {
                for (int j = 0; j < ClockCount; j++) {
                    if (i == j) {
                        SetEntry(i, j, LessOrEqualThanZero);
                    } else {
                        SetEntry(i, j, LessThanInfinity);
                    }
                }
            }
        }

        /// <summary>
        /// Every entry becomes (0, ≤), so every clock difference and every clock value is exactly
        /// 0.
        /// </summary>
        public void MakeZero() {
            for (int i = 0; i < ClockCount; i++) {
                for (int j = 0; j < ClockCount; j++) {
                    SetEntry(i, j, LessOrEqualThanZero);
                }
            }
        }

        /// <summary>
        /// Full Floyd–Warshall closure: one pivot pass per index, stopping early and returning
        /// false as soon as a pass finds a negative cycle and marks the zone empty.
        /// </summary>
        private bool MakeCanonical() {
            if (ClockCount <= 1) {
                return true;
            }

            for (int k = 0; k < ClockCount; k++) {
                if (!MakeCanonical(k)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Incremental closure after tightening only entry (ki, kj) of a closed matrix: any shorter
        /// path must use that edge, so pivoting on ki and then kj is enough. The second pivot is
        /// skipped if the first finds the zone empty.
        /// </summary>
        private void MakeCanonical(int ki, int kj) {
            if (ClockCount <= 1) {
                return;
            }

            if (MakeCanonical(ki)) {
                _ = MakeCanonical(kj);
            }
        }

        /// <summary>
        /// Pivots on every index set in affected, in the order BitSet.Ones yields them, and stops
        /// at the first pivot that empties the zone.
        /// </summary>
        private void MakeCanonical(BitSet affected) {
            if (ClockCount <= 1) {
                return;
            }

            foreach (int k in affected.Ones) {
                if (!MakeCanonical(k)) {
                    return;
                }
            }
        }


        /// <summary>
        /// One Floyd–Warshall pass with pivot k: c_ij = min(c_ij, c_ik + c_kj). Row k is skipped
        /// because c_kk = (0, ≤) cannot tighten it.
        /// </summary>
        private bool MakeCanonical(int k) {
            for (int i = 0; i < ClockCount; i++) {
                if (i == k) { continue; }

                var c_ik = GetEntry(i, k);

                // An unbounded c_ik cannot tighten anything, and skipping it keeps
                // AddFiniteEntries away from the infinity sentinel.
                if (c_ik == LessThanInfinity) { continue; }

                for (int j = 0; j < ClockCount; j++) {
                    var c_kj = GetEntry(k, j);

                    if (c_kj == LessThanInfinity) { continue; }

                    Debug.Assert(c_ik != LessThanInfinity && c_kj != LessThanInfinity);

                    var sum = AddFiniteEntries(c_ik, c_kj);

                    if (sum < GetEntry(i, j)) {
                        SetEntry(i, j, sum);
                    }
                }

                // A diagonal below (0, ≤) means x_i - x_i < 0 or a negative sum, a negative cycle,
                // so the zone has no points.
                if (GetEntry(i, i) < LessOrEqualThanZero) {
                    MakeEmpty();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares this DBM with <paramref name="other"/> and determines the
        /// inclusion relation.
        /// </summary>
        /// <param name="other">The DBM to compare with.</param>
        public PartialOrdering CompareTo(ref DifferenceBoundMatrix other) {
            if (ClockCount <= 1) {
                return PartialOrdering.Equal;
            }

            // Smaller entries are tighter bounds: a smaller entry here sets Subset and a larger
            // one sets Superset. The loop returns as soon as the accumulated flags equal
            // Incomparable. An empty DBM holds int.MinValue in entry 0, which compares below any
            // other entry.
            PartialOrdering ordering = PartialOrdering.Equal;

            for (int i = 0; i < ClockCount; i++) {
                for (int j = 0; j < ClockCount; j++) {
                    int enti = GetEntry(i, j);
                    int entj = other.GetEntry(i, j);

                    // Entries are compared directly, so the result reflects zone inclusion only
                    // when both matrices are canonical.
                    if (enti < entj) {
                        ordering |= PartialOrdering.Subset;
                    }

                    if (enti > entj) {
                        ordering |= PartialOrdering.Superset;
                    }

                    if (ordering == PartialOrdering.Incomparable) {
                        return ordering;
                    }
                }
            }

            return ordering;
        }

        /// <summary>
        /// Removes every upper bound x_i - 0 by setting column 0 of each real clock to unbounded;
        /// lower bounds and diagonal constraints are kept.
        /// </summary>
        public void Delay() {
            if (ClockCount <= 1) {
                return;
            }

            for (int i = 1; i < ClockCount; i++) {
                SetEntry(i, 0, LessThanInfinity);
            }
        }

        /// <summary>
        /// Resets the clock to 0; clockIndex is 0-based over real clocks.
        /// </summary>
        public void Reset(int clockIndex) { Reset(clockIndex, 0); }

        public void Reset(int clockIndex, int value) {
            var zeroClockIndex = 0;

            // Converts the 0-based clock index to its matrix index, skipping the reference clock.
            clockIndex++;

            // Pins the clock to value. Example: value 3 gives c_c0 = (3, ≤) = 7 and c_0c = (-3, ≤)
            // = -5. These must be written before the loop, which reads them.
            SetEntry(clockIndex, zeroClockIndex, MakeEntry(value, false));
            SetEntry(zeroClockIndex, clockIndex, MakeEntry(-value, false));

            // Rebuilds the clock's row and column from row and column 0: c_ci = c_c0 + c_0i and
            // c_ic = c_i0 + c_0c. When i equals the clock itself, its diagonal becomes (value, ≤)
            // + (-value, ≤) = (0, ≤).
            for (int i = 1; i < ClockCount; i++) {
                SetEntry(clockIndex, i,
                    AddEntries(GetEntry(clockIndex, zeroClockIndex), GetEntry(zeroClockIndex, i))
                );

                SetEntry(i, clockIndex,
                    AddEntries(GetEntry(i, zeroClockIndex), GetEntry(zeroClockIndex, clockIndex))
                );
            }
        }

        /// <summary>
        /// Adds <paramref name="other"/> to this zone.
        /// </summary>
        /// <remarks>
        /// This method does not guarantee that the resulting zone is canonical.
        /// </remarks>
        /// <param name="other">The DBM to combine with.</param>
        public void UnionWith(ref DifferenceBoundMatrix other) {
            // An empty zone takes the other zone's entries; with no real clocks every zone is the
            // same, so nothing changes.
            if (IsEmpty) {
                other.CopyOver(ref this);
                return;
            }

            if (ClockCount <= 1) {
                return;
            }

            // Any other union would need more than one DBM, so it is refused.
            throw new ExplorationException(
                "Disjunctive clock constraints are not supported with zones.", null
            );
        }

        /// <summary>
        /// Entry-wise maximum keeps the looser bound of each pair, giving a DBM that contains both
        /// zones. An empty side contributes nothing.
        /// </summary>
        public void ConvexUnionWith(ref DifferenceBoundMatrix other) {
            if (IsEmpty) {
                other.CopyOver(ref this);
                return;
            }

            if (other.IsEmpty || ClockCount <= 1) {
                return;
            }

            // Skip inf corners
            for (int i = 1; i < matrix.Length - 2; i++) {
                // The loop runs from index 1 to Length - 3, leaving entry 0 (c_00, which also
                // holds the empty marker), the last diagonal entry and the header slot unchanged.
                int theirs = other.matrix[i];

                if (matrix[i] < theirs) {
                    matrix[i] = theirs; // max(x, y) = x + y - min(x, y)
                    // = mine + theirs - mine
                    // = theirs
                }
            }
        }

        /// <summary>
        /// Takes the tighter bound of each entry, then re-closes only as much as needed.
        /// </summary>
        public void IntersectWith(ref DifferenceBoundMatrix other) {
            if (IsEmpty || ClockCount <= 1) {
                return;
            }

            BitSet affected = new BitSet(ClockCount);
            var numAffected = 0;
            var lastAffectedFrom = -1;
            var lastAffectedTo = -1;

            for (int i = 0; i < ClockCount; i++) {
                for (int j = 0; j < ClockCount; j++) {
                    var theirEntry = other.GetEntry(i, j);

                    if (GetEntry(i, j) > theirEntry) {
                        SetEntry(i, j, theirEntry);

                        // Negative-cycle test for the new bound c against c_ji: 1 - c >= c_ji
                        // holds exactly when c + c_ji is below (0, ≤). Example: c = (3, ≤) = 7
                        // gives -6 = (-3, <); c_ji = (-3, ≤) = -5 passes, since x_i - x_j = 3 is
                        // still possible.
                        if ((1 - theirEntry) >= GetEntry(j, i)) {
                            MakeEmpty();
                            return;
                        }

                        numAffected++;
                        lastAffectedFrom = i;
                        lastAffectedTo = j;

                        affected[i] = true;
                        affected[j] = true;
                    }
                }
            }

            // One changed entry only needs the two-pivot incremental closure; several changes
            // pivot on every clock index they touched.
            if (numAffected == 1) {
                MakeCanonical(lastAffectedFrom, lastAffectedTo);
            }
            else if (numAffected > 1) {
                MakeCanonical(affected);
            }
        }

        /// <summary>
        /// Extrapolation against each clock's maximum constant, so zones that differ only beyond
        /// those constants become equal. Row 0 and column 0 use 0 as their constant.
        /// </summary>
        public void Normalise(bool makeCanonical = true) {
            if (ClockCount <= 1) {
                return;
            }

            var affected = false;

            for (int i = 0; i < ClockCount; i++) {
                var maxValue = i == 0 ? 0 : maxClockValues[i - 1];

                for (int j = 0; j < ClockCount; j++) {
                    if (i == j) { continue; }

                    var entry = GetEntry(i, j);

                    if (entry == LessThanInfinity) { continue; }

                    var minValue = j == 0 ? 0 : maxClockValues[j - 1];

                    // Above (M_i, ≤) the bound is dropped. Example: with M_1 = 5, c_10 = (7, ≤) =
                    // 15 > 11 becomes unbounded, so x1 ≤ 7 becomes no upper bound.
                    if (entry > MakeEntry(maxValue, false)) {
                        SetEntry(i, j,
                            LessThanInfinity
                        );

                        affected = true;
                    }
                    else if (entry < MakeEntry(-minValue, true)) {
                        SetEntry(i, j,
                            MakeEntry(-minValue, true)
                        );

                        affected = true;
                    }
                }
            }

            // Loosening entries can break closure, so canonical form is restored unless the caller
            // asks otherwise.
            if (affected && makeCanonical) {
                MakeCanonical();
            }
        }

        /// <summary>
        /// Determines whether this DBM represents any regions.
        /// </summary>
        /// <remarks>
        /// <para>This method determines whether this DBM represents any non-empty
        /// regions.  A flag that determines when normalisation has occurred is not
        /// updated.  As such, it should not be called in circumstances where it is
        /// not already known that the matrix has <i>not</i> been normalised.</para>
        /// </remarks>
        public bool IsRegion() {
            if (ClockCount <= 1) {
                return true;
            }

            // Each pair i < j, including the reference clock, must be a single region for its
            // difference, or lie beyond the maximum constant on one side with no bound on the
            // other.
            for (int i = 0; i < ClockCount; i++) {
                var minValue = i == 0 ? 0 : maxClockValues[i - 1];

                for (int j = i + 1; j < ClockCount; j++) {
                    var maxValue = j == 0 ? 0 : maxClockValues[j - 1];

                    var ij = GetEntry(i, j);
                    var ji = GetEntry(j, i);

                    // Encodings summing to 2 cover both (v, ≤) with (-v, ≤), an exact difference
                    // v, and (v + 1, <) with (-v, <), the open unit interval (v, v + 1). Mixed
                    // strictness gives an odd sum and fails.
                    if (ij == (1 - ji + 1)) {
                        // Equality constraint
                    }
                    else if (ij == LessThanInfinity && ji <= MakeEntry(-minValue, true)) {
                        // i - j < \infty, j - i < c
                    }
                    else if (ji == LessThanInfinity && ij <= MakeEntry(-maxValue, true)) {
                        // i - j > c, j - i = \infty
                    }
                    else {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Each real clock has c_0i + c_i0 equal to 2, so it is either an exact integer or inside
        /// one open unit interval.
        /// </summary>
        private bool IsUnitBounded() {
            for (int i = 1; i < ClockCount; i++) {
                if (GetEntry(0, i) + GetEntry(i, 0) != LessOrEqualThanZero + LessOrEqualThanZero) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies the same per-pair test as IsRegion, but only to pairs of real clocks, so bounds
        /// against the reference clock are not checked.
        /// </summary>
        public bool IsThin() {
            if (ClockCount <= 1) {
                return true;
            }

            for (int i = 1; i < ClockCount; i++) {
                var minValue = i == 0 ? 0 : maxClockValues[i - 1];

                for (int j = i + 1; j < ClockCount; j++) {
                    var maxValue = j == 0 ? 0 : maxClockValues[j - 1];

                    var ij = GetEntry(i, j);
                    var ji = GetEntry(j, i);

                    if (ij == (1 - ji + 1)) {
                        // Equality constraint
                    }
                    else if (ij == LessThanInfinity && ji <= MakeEntry(-minValue, true)) {
                        // i - j < \infty, j - i < c
                    }
                    else if (ji == LessThanInfinity && ij <= MakeEntry(-maxValue, true)) {
                        // i - j > c, j - i = \infty
                    }
                    else {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Selects a value from the region represented by this DBM in a
        /// uniform fasion.
        /// </summary>
        /// <param name="rng">Random number generator.</param>
        public void SelectRegionUniform(Random rng) {
            if (ClockCount <= 1) { return; }

            // Despite their names, upperBounds holds row 0 (negated lower bounds) and lowerBounds
            // holds column 0 (upper bounds). They are snapshotted because the loop overwrites
            // those entries on each attempt.
            int[] upperBounds = new int[ClockCount - 1];
            int[] lowerBounds = new int[ClockCount - 1];

            for (int i = 1; i < ClockCount; i++) {
                upperBounds[i - 1] = GetEntry(0, i);
                lowerBounds[i - 1] = GetEntry(i, 0);
            }

            // Retries without limit; each rejection restarts from the first clock.
            while (true) {
                for (int i = 1; i < ClockCount; i++) {
                    // Reject invalid values for x(i) if there is a conflict
                    // between x(i) and x(j) for any j < i.

                    int thisClockValue = rng.Next(1 - upperBounds[i - 1] + 1,
                        /* inclusive */  lowerBounds[i - 1] + 1);

                    // Encoded value e becomes c_i0 = e and c_0i = 2 - e. An odd e = 2v + 1 pins
                    // x_i = v, and an even e = 2v gives v - 1 < x_i < v, so each integer point and
                    // each open interval between two integers is equally likely.
                    SetEntry(i, 0, thisClockValue);
                    SetEntry(0, i, 1 - thisClockValue + 1);

                    // This could be pre-allocated if it mattered
                    for (int j = 1; j < i; j++) {
                        var otherClockValue = GetEntry(j, 0);
                        var constraint = GetEntry(i, j);

                        // Rejects when the values chosen for clocks i and j contradict either
                        // diagonal entry between them.
                        if (thisClockValue - (otherClockValue - 1) > constraint
                        || otherClockValue - (thisClockValue - 1) > GetEntry(j, i)
                        ) { goto reject; }
                    }
                }

                break;

                reject:
                continue;
            }

            // Propagates the pinned clock values into the diagonal entries.
            MakeCanonical();
        }

        /// <summary>
        /// Position 0 stays the reference clock; positions 1 onward hold a Fisher–Yates shuffle of
        /// the real clock indices.
        /// </summary>
        public int[] SelectClockOrder(Random rng) {
            int[] clockOrder = new int[ClockCount];

            for (int i = 1; i < clockOrder.Length; i++) {
                clockOrder[i] = i;
            }

            for (int i = 1; i < clockOrder.Length - 1; i++) {
                var j = rng.Next(i, clockOrder.Length);

                int temp = clockOrder[j];
                clockOrder[j] = clockOrder[i];
                clockOrder[i] = temp;
            }
            return clockOrder;
        }

        public void SelectRegionUniform2(Random rng, ref int[] store) {
            // store is reused across calls when its length fits and holds the starting zone, so
            // every attempt can restore it.
            if (store == null || store.Length != matrix.Length) {
                store = new int[matrix.Length];
            }

            Array.Copy(matrix, store, matrix.Length);

            // Computed on the starting zone, before any clock is pinned.
            bool isThin = IsThin();

            // Each attempt restores the starting zone and makes a fresh set of choices; after
            // 10000 failures the method throws.
            for (int rejections = 0; rejections < 10000; rejections++) {
                Array.Copy(store, matrix, matrix.Length);

                for (int i = 1; i < ClockCount; i++) {
                    int index = i;
                    // Choices t lie in [1 - c_0i, c_i0 - 1]. Example: 1 ≤ x < 3 gives c_0i = -1
                    // and c_i0 = 6, so t is 2, 3, 4 or 5, meaning x = 1, 1 < x < 2, x = 2 or 2 < x
                    // < 3.
                    int topLimit = GetEntry(index, 0);

                    // Work out the conjunctive upper bound for x
                    int upperLimit = topLimit - 1;

                    // Work out the conjunctive lower bound for x
                    int lowerLimit = 1 - GetEntry(0, index);

                    // Equal limits mean c_0i + c_i0 = 2, so the clock already lies in a single
                    // region and is left as it is.
                    if (upperLimit == lowerLimit) { continue; }

                    var thisClockValue = rng.Next(lowerLimit, upperLimit + 1);

                    // t becomes c_i0 = t + 1 and c_0i = 1 - t: an even t = 2v pins x = v, and an
                    // odd t = 2v + 1 gives v < x < v + 1.
                    int newTopLimit = thisClockValue + 1;
                    SetEntry(index, 0, newTopLimit);

                    int newBottomLimit = 1 - thisClockValue;
                    SetEntry(0, index, newBottomLimit);
                    
                    // Checks each earlier clock j. Rejects if x_j - x_i ≺ c_ji together with x_i's
                    // new upper bound forces x_j below its lower bound, or if x_i's lower bound
                    // together with c_ij forces x_j above its upper bound.
                    for (int j = 1; j < index; j++) {
                        int leftTopLimit = GetEntry(index, 0);

                        int diagonal = GetEntry(j, index);

                        // inlined and comparisons:
                        //   AddEntries(derived, diagonal) < constraint
                        int derived = Value(diagonal) + Value(leftTopLimit);
                        bool strictDerived = IsStrict(diagonal) || IsStrict(leftTopLimit);

                        int expected = -Value(GetEntry(0, j));

                        if (derived < expected || (derived == expected && strictDerived)) {
                            goto reject;
                        }

                        int leftBottomLimit = GetEntry(0, index);

                        int diagonal2 = GetEntry(index, j);

                        int derived2 = -Value(leftBottomLimit) - Value(diagonal2);
                        bool strictDerived2 = IsStrict(leftBottomLimit) || IsStrict(diagonal2);

                        int expected2 = Value(GetEntry(j, 0));

                        if (expected2 < derived2 || (expected2 == derived2 && strictDerived2)) {
                            goto reject;
                        }
                    }
                }

                // Closure is skipped only when the starting zone is thin; the IsCanonical check at
                // the end still rejects any attempt that leaves the matrix inconsistent.
                if (!isThin) {
                    MakeCanonical();
                }

                // Add random diagonals that are above this lower bound,
                // or below the upper bound for any constraints to applic,
                // unless both lower and upper bounds are in direct opposition.
                for (int io = 1; io < ClockCount - 1; io++) {
                    var row = GetEntry(io, 0);

                    for (int jo = io + 1; jo < ClockCount; jo++) {
                        var col = GetEntry(jo, 0);

                        var diagonalA = GetEntry(io, jo);
                        var diagonalB = GetEntry(jo, io);

                        // One of three outcomes is drawn for every pair, even when only some of
                        // them can be used.
                        var chance = rng.Next(3);

                        if (IsStrict(row) && IsStrict(col)) {
                            // When both clocks are in open intervals, the encoding sum shows how
                            // many regions the difference spans: 4 means three (below, at, above a
                            // point), 3 means two (a point and an interval) and 2 means one.
                            switch (diagonalA + diagonalB) {
                                // e_1 + e_2 = 4
                                case LessOrEqualThanZero + 1 + LessOrEqualThanZero + 1:
                                    // Example: diagonals (1, <) and (1, <) give -1 < x_io - x_jo <
                                    // 1. Case 0 gives -1 < diff < 0, case 1 makes both (0, ≤) so
                                    // diff = 0, and case 2 gives 0 < diff < 1.
                                    switch (chance) {
                                        case 0:
                                            SetEntry(io, jo, diagonalA - 2);
                                            break;

                                        case 1:
                                            SetEntry(io, jo, diagonalA - 1);
                                            SetEntry(jo, io, diagonalB - 1);
                                            break;

                                        case 2:
                                            SetEntry(jo, io, diagonalB - 2);
                                            break;
                                    }
                                    break;

                                // e_1 + e_2 = 3
                                case LessOrEqualThanZero + LessOrEqualThanZero + 1:
                                    // The odd sum means exactly one diagonal is strict. Case 1
                                    // always picks the point, and exactly one of cases 0 and 2
                                    // picks the open interval while the other rejects, so both
                                    // regions end up equally likely.
                                    switch (chance) {
                                        case 0:
                                            // Only e_1 < or | e_1 <= are allowed: the
                                            // other must be <.
                                            if (!IsStrict(diagonalB)) {
                                                goto reject;
                                            }
                                            SetEntry(io, jo, diagonalA - 1);
                                            break;

                                        case 1:
                                            if (IsInclusive(diagonalB)) {
                                                SetEntry(io, jo, diagonalA - 1);
                                            } else {
                                                SetEntry(jo, io, diagonalB - 1);
                                            }
                                            break;

                                        case 2:
                                            // Only e_2 < or | e_2 <= are allowed: the
                                            // other must be <.
                                            if (!IsStrict(diagonalA)) {
                                                goto reject;
                                            }
                                            SetEntry(jo, io, diagonalB - 1);
                                            break;
                                    }
                                    break;

                                // e_1 + e_2 = 2
                                case LessOrEqualThanZero + LessOrEqualThanZero:
                                    // A single region is kept only when the chosen case meets the
                                    // condition checked below; otherwise the whole attempt
                                    // restarts.
                                    switch (chance) {
                                        case 0:
                                            // Only e_3 = e_1 + e_2 in {<, <}
                                            if (Value(col) != Value(row) + Value(diagonalA)) {
                                                goto reject;
                                            }
                                            break;

                                        case 1:
                                            // Only e_5 = e_4 in {<, <}
                                            if (Value(diagonalA) + Value(diagonalB) != 0) {
                                                goto reject;
                                            }
                                            break;

                                        case 2:
                                            // Only e_3 = e_1 + e_2 in {<, <}
                                            if (Value(col) != Value(row) + Value(diagonalB)) {
                                                goto reject;
                                            }
                                            break;
                                    }
                                    break;

                                // Sums other than 2, 3 or 4 are not handled, so an exception is
                                // thrown.
                                default:
                                    throw new InvalidOperationException();
                            }
                        }
                        else if (chance > 0
                            && (IsStrict(store[io * ClockCount]) || store[io * ClockCount] + store[io] != LessOrEqualThanZero + LessOrEqualThanZero)
                            && (IsStrict(store[jo * ClockCount]) || store[jo * ClockCount] + store[jo] != LessOrEqualThanZero + LessOrEqualThanZero)) {
                            // With an exact value on either clock the ordering is fixed, so only
                            // one of the three random choices is kept. A clock pinned to an exact
                            // value by the zone itself fixes the ordering in every attempt, so its
                            // pairs reject nothing.
                            goto reject;
                        }
                    }
                }

                // Diagonal changes are not re-closed, so a result that is not already canonical is
                // discarded and retried.
                if (IsCanonical()) {
                    return;
                }

                reject:
                continue;
            }

            throw new ExplorationException("Failed to select region with " +
                10000 + " rejections.", null
            );
        }

        public void SelectRegionFast2(Random rng, int[] clockOrder) {
            // Two passes: on the first pass, unbounded clocks whose lower limit is already past
            // the sampling range are skipped. Clocks pinned on the first pass have equal limits,
            // so the second pass skips them.
            for (int firstTry = 0; firstTry < 2; firstTry++) {
                for (int i = 1; i < ClockCount; i++) {
                    int index = clockOrder[i];

                    int lowerEntry = GetEntry(0, index);
                    int lowerLimit = 1 - lowerEntry;

                    int topEntry = GetEntry(index, 0);
                    int topLimit;

                    // With no upper bound, choices stop at t = 2M + 1, the open interval (M, M +
                    // 1) above the clock's maximum constant.
                    if (topEntry == LessThanInfinity) {
                        // Unbounded above: pick the top value from the maximum clock value.
                        topLimit = 2 * maxClockValues[index - 1] + 1;

                        // Impossible to pick something above the lower limit,
                        // so pick it.
                        if (lowerLimit >= topLimit) {
                            if (firstTry == 0) {
                                // Try again on the second pass.
                                continue;
                            }

                            // On the second pass the clock is capped at its lower limit, and the
                            // closure runs before the equal-limit test below skips it.
                            topLimit = lowerLimit;

                            int newTopLimit = topLimit + 1;

                            SetEntry(index, 0, newTopLimit);

                            MakeCanonical();
                        }
                    }
                    else {
                        topLimit = topEntry - 1; // No point being smart here.
                    }

                    // Uses the same t encoding as SelectRegionUniform2: even t is an integer point
                    // and odd t is an open interval.
                    if (topLimit != lowerLimit) {
                        // Handle even and odd case separately.
                        bool lowerBoundIsEven = lowerLimit % 2 == 0;

                        int sEven = lowerBoundIsEven ? lowerLimit : lowerLimit + 1;

                        int sOdd = lowerBoundIsEven ? lowerLimit + 1 : lowerLimit;

                        int ceven = (topLimit % 2 == 0 ? topLimit : topLimit - 1) - sEven;
                        int countEven = ceven / 2 + 1;
                        int countOdd = (topLimit % 2 == 0 ? topLimit - 1 : topLimit) - sOdd + 2;

                        // Odd values get two slots each and even values one. Example: t in [2, 5]
                        // gives countEven = 2 and countOdd = 4, so n = 0 or 1 picks 3, n = 2 or 3
                        // picks 5, n = 4 picks 2 and n = 5 picks 4.
                        int n = rng.Next(countOdd + countEven);

                        int thisClockValue = n < countOdd
                        ? sOdd + (n / 2) * 2
                        : sEven + ((n - countOdd) * 2);

                        int newTopLimit = thisClockValue + 1;

                        SetEntry(index, 0, newTopLimit);

                        int newLowerLimit = 1 - thisClockValue;

                        SetEntry(0, index, newLowerLimit);

                        // Closing after each clock narrows the limits of clocks later in the
                        // order.
                        MakeCanonical();
                    }
                }
            }

            // Calculate unspecified bounds diagonals
            for (int i = 1; i < ClockCount - 1; i++) {
                // Pairs are visited in clockOrder sequence, and every change is closed at once so
                // later pairs see its effects.
                int index = clockOrder[i];

                for (int j = i + 1; j < ClockCount; j++) {
                    int index2 = clockOrder[j];
                    var ijEntry = GetEntry(index, index2);
                    var jiEntry = GetEntry(index2, index);

                    var sum = ijEntry + jiEntry;

                    switch (sum) {
                        // Two regions. Case 0 picks the exact difference and case 1 picks the open
                        // interval. Example: (1, ≤) = 3 with (0, <) = 0 gives 0 < diff ≤ 1; case 0
                        // makes c_ji = (-1, ≤), so diff = 1, and case 1 makes c_ij = (1, <), so 0
                        // < diff < 1.
                        case 3: {
                            switch (rng.Next(2)) {
                                case 0:
                                    if ((jiEntry & 1) == 1) {
                                        SetEntry(index, index2, ijEntry - 1);
                                    }
                                    else {
                                        SetEntry(index2, index, jiEntry - 1);
                                    }
                                    break;

                                case 1:
                                    if ((jiEntry & 1) == 0) {
                                        SetEntry(index, index2, ijEntry - 1);
                                    }
                                    else {
                                        SetEntry(index2, index, jiEntry - 1);
                                    }

                                    break;
                            }

                            MakeCanonical();
                            break;
                        }

                        // Three regions with equal chance: case 0 tightens c_ij by one whole
                        // value, case 1 tightens both entries by one encoding step, and case 2
                        // tightens c_ji by one whole value.
                        case 4: {
                            switch (rng.Next(3)) {
                                case 0:
                                    SetEntry(index, index2, ijEntry - 2);
                                    break;

                                case 1:
                                    SetEntry(index, index2, ijEntry - 1);
                                    SetEntry(index2, index, jiEntry - 1);
                                    break;

                                case 2:
                                    SetEntry(index2, index, jiEntry - 2);
                                    break;
                            }

                            MakeCanonical();
                            break;
                        }

                        default:
                            break;

                    }
                }

            }
        }

        public void SelectRegionFast(Random rng, int[] clockOrder) {
            if (ClockCount <= 1) { return; }

            // Snapshots column 0 (upper bounds) and row 0 (lower bounds) before any clock is
            // overwritten.
            int[] upperBounds = new int[ClockCount - 1];
            int[] lowerBounds = new int[ClockCount - 1];

            for (int i = 1; i < ClockCount; i++) {
                upperBounds[i - 1] = GetEntry(i, 0);
                lowerBounds[i - 1] = GetEntry(0, i);
            }

            // Retries without limit; a rejection restarts with the first clock in the order.
            while (true) {
                for (int i = 1; i < ClockCount; i++) {
                    int index = clockOrder[i];
                    // Reject invalid values for x(i) if there is a conflict
                    // between x(i) and any x(j) where j < i.
                    int upper = upperBounds[index - 1];
                    // Same encoding as SelectRegionUniform: the chosen e becomes c_i0 = e and c_0i
                    // = 2 - e, and the range starts at 2 - c_0i.
                    int lower = 1 - lowerBounds[index - 1] + 1;

                    // This could be pre-allocated if it mattered
                    for (int j = 1; j < i; j++) {
                        int index2 = clockOrder[j];

                        // Narrows clock index's range using the value already chosen for each
                        // earlier clock in the order and the diagonal entries between them.
                        int upperBoundOfOtherClock = GetEntry(index2, 0);
                        int diagonalConstraint = GetEntry(index, index2);
                        if (diagonalConstraint != LessThanInfinity) {
                            upper = Math.Min(
                                upper,
                                diagonalConstraint + (upperBoundOfOtherClock - 1)
                            );
                        }

                        lower = Math.Max(lower,
                            upperBoundOfOtherClock - GetEntry(index2, index) + 1
                        );

                        /* Can't be any value we try now if it's empty */
                        if (upper < lower) { goto reject; }
                    }

                    // Next's upper limit is exclusive, so upper itself can be chosen.
                    int thisClockValue = rng.Next(lower, upper + 1);

                    SetEntry(index, 0, thisClockValue);

                    SetEntry(0, index, 1 - thisClockValue + /* inclusive */ 1);
                }

                break;

                reject:
                continue;
            }

            // Propagates the pinned values into the diagonal entries.
            MakeCanonical();
        }


        #region Constraints
        /// <summary>
        /// x ≥ v becomes -x ≤ -v in row 0; the clock index is shifted past the reference clock.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddLowerBound(int clockIndex, Int32LowerBound bound) {
            AddConstraint(0, clockIndex + 1, MakeEntry(-bound.Value, !bound.IsInclusive));
        }

        /// <summary>
        /// x ≤ v is stored in column 0 of the clock's row.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddUpperBound(int clockIndex, Int32UpperBound bound) {
            AddConstraint(clockIndex + 1, 0, MakeEntry(bound.Value, !bound.IsInclusive));
        }

        /// <summary>
        /// value ≺ x1 - x2 is stored as x2 - x1 ≺ -value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddLowerDiagonal(
            int clock1Index, int clock2Index, int value, bool isStrict
        ) {
            AddConstraint(
                clock2Index + 1,
                clock1Index + 1,
                MakeEntry(-value, isStrict)
            );
        }

        /// <summary>
        /// x1 - x2 ≺ value is stored directly at (clock1, clock2).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddUpperDiagonal(
            int clock1Index, int clock2Index, int value, bool isStrict
        ) {
            AddConstraint(
                clock1Index + 1,
                clock2Index + 1,
                MakeEntry(value, isStrict)
            );
        }

        /// <summary>
        /// Does nothing on an empty zone. A tighter bound is written and tested for a negative
        /// cycle with the same test as IntersectWith. The two-pivot closure runs whether or not the
        /// entry changed.
        /// </summary>
        private void AddConstraint(int i, int j, int constraint) {
            if (IsEmpty) { return; }
            if (GetEntry(i, j) > constraint) {
                SetEntry(i, j, constraint);

                if (1 - constraint >= GetEntry(j, i)) {
                    MakeEmpty();
                    return;
                }
            }

            MakeCanonical(i, j);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool CheckLowerBound(int clockIndex, Int32LowerBound bound) {
            return CheckConstraint(
                0, clockIndex + 1,
                MakeEntry(-bound.Value, !bound.IsInclusive)
            );
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool CheckUpperBound(int clockIndex, Int32UpperBound bound) {
            return CheckConstraint(
                clockIndex + 1, 0,
                MakeEntry(bound.Value, !bound.IsInclusive)
            );
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool CheckLowerDiagonal(
            int clock1Index, int clock2Index, int value, bool isStrict
        ) {
            return CheckConstraint(
                clock2Index + 1,
                clock1Index + 1,
                MakeEntry(-value, isStrict)
            );
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool CheckUpperDiagonal(
            int clock1Index, int clock2Index, int value, bool isStrict
        ) {
            return CheckConstraint(
                clock1Index + 1,
                clock2Index + 1,
                MakeEntry(value, isStrict)
            );
        }

        /// <summary>
        /// False for an empty zone. Otherwise true only when the constraint is tighter than the
        /// current entry and still consistent with c_ji; on a canonical matrix this means it splits
        /// the zone into points that satisfy it and points that do not.
        /// </summary>
        private bool CheckConstraint(int i, int j, int constraint) {
            if (IsEmpty) { return false; }
            return GetEntry(i, j) > constraint && (1 - constraint < GetEntry(j, i));
        }
        #endregion

        /// <summary>
        /// Checks every path i → k → j against c_ij and returns false at the first shorter one.
        /// AddEntries keeps unbounded entries unbounded.
        /// </summary>
        private bool IsCanonical() {
            for (int k = 0; k < ClockCount; k++) {
                for (int i = 0; i < ClockCount; i++) {
                    if (i == k) { continue; }
                    var c_ik = GetEntry(i, k);

                    for (int j = 0; j < ClockCount; j++) {
                        var c_kj = GetEntry(k, j);

                        var sum = AddEntries(c_ik, c_kj);

                        if (sum < GetEntry(i, j)) {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Requires a non-empty zone, every diagonal equal to (0, ≤), row 0 at most (0, ≤) so that
        /// no clock can go below 0, and canonical form.
        /// </summary>
        private bool IsValid() {
            if (IsEmpty) { return false; }

            for (int i = 0; i < ClockCount; i++) {
                if (GetEntry(i, i) != LessOrEqualThanZero) { return false; }
                if (GetEntry(0, i) > LessOrEqualThanZero) { return false; }
            }

            return IsCanonical();
        }

        /// <summary>
        /// Hashes every slot, including the header and the empty marker, so two DBMs that are equal
        /// under Equals get the same hash.
        /// </summary>
        public override int GetHashCode() {
            var hashCode = 288075316;

            for (int i = 0; i < matrix.Length; i++) {
                hashCode = hashCode * 31 + matrix[i];
            }

            return hashCode;
        }

        /// <summary>
        /// Pattern matching unboxes a copy of the struct, but the copy still refers to the same
        /// arrays.
        /// </summary>
        public override bool Equals(object obj) {
            if (obj is DifferenceBoundMatrix other) {
                return Equals(ref other);
            }

            return false;
        }

        /// <summary>
        /// Compares entries and header only; maxClockValues is not compared.
        /// </summary>
        public bool Equals(ref DifferenceBoundMatrix other) {
            if (matrix.Length != other.matrix.Length) { return false; }

            for (int i = 0; i < matrix.Length; i++) {
                if (matrix[i] != other.matrix[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// Counts the reference clock, so it is one more than the number of real clocks.
        /// </summary>
        private int ClockCount {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return matrix[matrix.Length - 1] &~ unchecked((int) 0x80000000); }
        }

        /// <summary>
        /// The arithmetic shift yields -1 when the top bit is set and 0 otherwise.
        /// </summary>
        private bool SupportDiagonals {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return matrix[matrix.Length - 1] >> 31 != 0; }
        }

        /// <summary>
        /// Row-major lookup; no bounds check beyond the array's own.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetEntry(int i, int j) {
            return matrix[i * ClockCount + j];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void SetEntry(int i, int j, int entry) {
            matrix[i * ClockCount + j] = entry;
        }

        /// <summary>
        /// Arithmetic shift floors the value: (-3, &lt;) = -6 and (-3, ≤) = -5 both give -3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int Value(int entry) { return entry >> 1; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsInclusive(int entry) { return (entry & 0x00000001) == 0x00000001; }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsStrict(int entry) { return (entry & 0x00000001) == 0x00000000; }

        /// <summary>
        /// Example: (3, &lt;) is 6 and (3, ≤) is 7, so a strict bound sorts just below the
        /// inclusive bound with the same value.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int MakeEntry(int value, bool isStrict) { return value << 1 | (isStrict ? 0 : 1); }

        /// <summary>
        /// An unbounded operand makes the sum unbounded, so the sentinel never takes part in
        /// arithmetic.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int AddEntries(int entry1, int entry2) {
            if (entry1 == LessThanInfinity || entry2 == LessThanInfinity) {
                return LessThanInfinity;
            } else {
                return AddFiniteEntries(entry1, entry2);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int AddFiniteEntries(int entry1, int entry2) {
            checked {
                // Sums both encodings and removes one low bit if either operand is inclusive: (a,
                // ≤) + (b, ≤) = 2(a + b) + 1 stays inclusive, and any strict operand yields a
                // strict result. Overflow throws because the block is checked.
                return entry1 + entry2 - ((entry1 | entry2) & LessOrEqualThanZero);
            }
        }

        /// <summary>
        /// Emptiness lives only in entry 0 (c_00); the other entries are left as they were.
        /// </summary>
        public bool IsEmpty {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return matrix[0] == Inconsistent; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void MakeEmpty() {
            matrix[0] = Inconsistent;
        }

        /// <summary>
        /// A default struct has no matrix, so it prints "null" rather than throwing.
        /// </summary>
        public override string ToString() {
            if (matrix == null) {
                return "null";
            }
            else if (IsEmpty) {
                return "∅";
            }

            var isZero = true;
            var stringBuilder = new StringBuilder();

            for (int i = 0; i < ClockCount; i++) {
                for (int j = i + 1; j < ClockCount; j++) {
                    var ji = GetEntry(j, i);
                    var ij = GetEntry(i, j);

                    // Stays true only if every pair is exactly (0, ≤) both ways, in which case "0"
                    // replaces the built string.
                    isZero &= ji == LessOrEqualThanZero && ij == LessOrEqualThanZero;

                    // Pairs with no bound in either direction print nothing.
                    if (ji == LessThanInfinity && ij == LessThanInfinity) { continue; }

                    // An exact difference prints as "cj - ci = v", or "cj = v" against the
                    // reference clock. Clock names use matrix indices, so the first real clock is
                    // c1.
                    if (ji == (1 - ij + 1) && IsInclusive(ji)) {
                        stringBuilder.Append(
                            "c" + j.ToString(CultureInfo.InvariantCulture)
                                + (i == 0
                                    ? string.Empty
                                    : " - c" + i.ToString(CultureInfo.InvariantCulture)
                                )
                            + " = "
                                + Value(ji).ToString(CultureInfo.InvariantCulture)
                        );
                    }
                    else {
                        // Otherwise bounds print as a range; for example, c_01 = (-2, ≤) and c_10
                        // = (5, <) print "2 ≤ c1 < 5".
                        if (ij != LessThanInfinity) {
                            stringBuilder.Append(
                                (-Value(ij)).ToString(CultureInfo.InvariantCulture)
                                    + " "
                                    + (IsInclusive(ij) ? "≤" : "<")
                                    + " "
                            );
                        }

                        stringBuilder.Append(
                            "c" + j.ToString(CultureInfo.InvariantCulture)
                                + (i == 0
                                    ? string.Empty
                                    : " - c" + i.ToString(CultureInfo.InvariantCulture)
                                )
                        );

                        if (ji != LessThanInfinity) {
                            stringBuilder.Append(
                                " "
                                    + (IsInclusive(ji) ? "≤" : "<")
                                    + " "
                                    + Value(ji).ToString(CultureInfo.InvariantCulture)
                            );
                        }
                    }

                    stringBuilder.Append(" ∧ ");
                }
            }

            if (stringBuilder.Length != 0) {
                // Removes the trailing " ∧ ", which is three characters long.
                stringBuilder.Remove(stringBuilder.Length - 3, 3);
            }

            if (isZero) {
                return "0";
            }
            else {
                return stringBuilder.ToString();
            }
        }
    }
}
