using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Pelrifen.Exploration
{
    /// <summary>
    /// Defines decidable sets of clock valuations (also known as regions) of clocks bounded by non-negative integers.
    /// </summary>
    /// <remarks>
    /// Regions provide a finite abstraction of clock valuations such that all clock valuations in the same region
    ///  satisfy the same time constraints. Regions support the delay and reset operations.<br/>
    /// All clocks have bounded ranges and take only non-negative values. The regions support
    ///  clocks whose ranges are unbounded (maximum value is specified as <see cref="int.MaxValue"/>), but all clocks are assumed to be
    ///  independent; diagonal constraints are not supported.<br/>
    /// Each clock is represented compactly by its integral value and the order of its fractional part.<br/>
    /// Objects of the <see cref="Region"/> are not immutable. Use <see cref="CopyTo"/> to obtain an independent copy.
    /// </remarks>
    public struct Region : IEquatable<Region>, IFormattable
    {
        /// <summary>
        /// Describes a clock compactly with integer value and fractional order.
        /// </summary>
        private struct ClockEntry
        {
            /// <summary>
            /// Integral value of the clock.
            /// </summary>
            public int IntegerValue;

            /// <summary>
            /// Fractional order of the clock.
            /// </summary>
            /// <remarks>
            /// Clocks with the same fractional order have the same fractional part; a greater order denotes
            ///  a greater fractional part. The scaled value of a clock is calculated as below:
            /// <code>
            /// value = intValue + (fractionalOrder * 2 + (hasInt ? 0 : 1)) / Denominator
            /// </code>
            /// <see cref="Bound"/> temporarily uses the order <c>-1</c> for clocks that have reached their upper bound.
            /// </remarks>
            public int FractionalOrder;
        }

        /// <summary>
        /// Holds whether the fractional order 0 denotes clocks with integral values.
        /// </summary>
        private bool hasInt;

        /// <summary>
        /// Holds the number of distinct fractional orders.
        /// </summary>
        private int diffNum;

        /// <summary>
        /// Holds the upper bounds of the clocks.
        /// </summary>
        /// <remarks>
        /// <c>0 &#8804; maxValues[i] &#8804; int.MaxValue</c>.
        /// </remarks>
        private int[] maxValues;

        /// <summary>
        /// Holds the compact representations of the clocks.
        /// </summary>
        private ClockEntry[] entries;

        /// <summary>
        /// Always false for a region built by the constructor, which throws when it is true; CopyTo
        /// passes the value on.
        /// </summary>
        private bool supportDiagonals;

        /// <summary>
        /// Initializes this region with a new clock valuation.
        /// </summary>
        /// <remarks>
        /// All clocks of the created region is initialized with the value 0 and fractional order 0.<br/>
        /// The array <paramref name="maxValues"/> is used as reference and should be immutable.
        /// </remarks>
        /// <param name="maxValues"></param>
        /// <param name="supportDiagonals"></param>
        public Region(int[] maxValues, bool supportDiagonals)
        {
            if (supportDiagonals)
                throw new NotImplementedException();

            // Every clock starts at exactly 0: a single fractional order 0 that denotes integral
            // values.
            hasInt = true;
            diffNum = 1;
            // Kept by reference and shared with every copy; its length fixes the number of clocks.
            this.maxValues = maxValues;
            entries = new ClockEntry[maxValues.Length];
            this.supportDiagonals = supportDiagonals;
        }

        /// <summary>
        /// Copies this region's information into <paramref name="target"/>.
        /// </summary>
        /// <param name="target"></param>
        public void CopyTo(ref Region target)
        {
            // Entries are copied element by element so later changes to either region leave the
            // other alone; maxValues stays shared.
            target.hasInt = this.hasInt;
            target.diffNum = this.diffNum;
            target.maxValues = this.maxValues;
            target.entries = new ClockEntry[this.entries.Length];
            for (int i = 0; i < entries.Length; i++)
                target.entries[i] = this.entries[i];
            target.supportDiagonals = this.supportDiagonals;
        }

        /// <summary>
        /// Elapses this region by some unknown delay.
        /// </summary>
        /// <remarks>
        /// This method is called <em>delay</em> operation in clock zone literature. Intuitively,
        ///  this method delays (elapses) all clocks by some duration.<br/>
        /// The method calls <see cref="SingleDelay"/> and <see cref="Bound"/> methods.
        /// </remarks>
        public void Delay()
        {
            // SingleDelay moves every clock by one scaled unit, that is, to the next region, and
            // Bound then clamps clocks that passed their upper bound. For example, a single clock
            // at 0 with diffNum 1 moves into the interval (0, 1).
            SingleDelay();
            Bound();
        }

        /// <summary>
        /// Elapses this region by half a tick.
        /// </summary>
        /// <remarks>
        /// Toggles whether the clocks of fractional order 0 have integral values. When they become integral,
        ///  the fractional order of all clocks is incremented; clocks whose order wraps around to 0 have their
        ///  integral value incremented.
        /// </remarks>
        private void SingleDelay()
        {
            // Every iteration elapses time anyway
            hasInt = !hasInt;

            // If it previously didn't have any int, the current state after the above operation provides that
            if (hasInt)
            
                for (int i = 0; i < entries.Length; i++)
                {
                    // The next order
                    entries[i].FractionalOrder = (entries[i].FractionalOrder + 1) % diffNum;

                    // If it was the max order, increment the int value
                    if (entries[i].FractionalOrder == 0)
                        entries[i].IntegerValue++;
                }
        }

        /// <summary>
        /// Elapses this region by half a tick for times the specified value (can be 0).
        /// </summary>
        /// <remarks>
        /// If <paramref name="numerator"/> is <see cref="int.MaxValue"/>, all clocks are set to their maximum.
        ///  Afterwards the region is normalized using <see cref="Bound"/>.
        /// </remarks>
        public void Delay(int numerator)
        {
            // numerator counts scaled units of 1/Denominator and is assumed non-negative.
            // int.MaxValue pushes every clock to int.MaxValue so that Bound clamps it.
            if (numerator == int.MaxValue)
            {
                for (int i = 0; i < entries.Length; i++)
                    entries[i].IntegerValue = int.MaxValue;
            }
            else
            {
                int totalOrder, order;

                for (int i = 0; i < entries.Length; i++)
                {
                    // Example with diffNum 2 (Denominator 4) and hasInt true: a clock at integer
                    // 1, order 1 has scaled value 6. Delay(3) gives totalOrder 2 and order 1. The
                    // integer becomes 1 + (2 + 3) / 4 = 2, the order becomes (1 + 1) % 2 = 0, and
                    // hasInt turns false, so the scaled value is 2 * 4 + 0 + 1 = 9 = 6 + 3.
                    totalOrder = 2 * entries[i].FractionalOrder + /* totalOrder is 2x */ (hasInt ? 0 : 1); // If (hasInt) then 0.0 else 0.5
                    // The orders rotate once per integral instant passed. That is numerator / 2
                    // times when starting integral and (numerator + 1) / 2 times otherwise.
                    order = (numerator + (hasInt ? 0 : 1)) / 2;

                    // The integer part grows by the number of whole Denominator units in the old
                    // fractional part plus the delay.
                    entries[i].IntegerValue += (totalOrder + numerator) / Denominator;
                    entries[i].FractionalOrder = (entries[i].FractionalOrder + order) % diffNum;
                }

                // An odd number of units flips whether order 0 is integral; an even number
                // restores it.
                if ((numerator % 2) == 1)
                    hasInt = !hasInt;
            }

            Bound();
        }

        /// <summary>
        /// Resets the clock specified.
        /// </summary>
        /// <param name="clockIndex"></param>
        public void Reset(int clockIndex)
        {
            // A clock that is already integral only loses its integer part; it stays in order 0
            // and no other order changes.
            if (hasInt && entries[clockIndex].FractionalOrder == 0)
            {
                entries[clockIndex].IntegerValue = 0;
                return;
            }

            // fractionalOrderIsAlone is true exactly when another clock shares the order of the
            // reset clock.
            bool fractionalOrderIsAlone = false;
            for (int i = 0; !fractionalOrderIsAlone && i < entries.Length; i++)
                fractionalOrderIsAlone = (i != clockIndex) && (entries[i].FractionalOrder == entries[clockIndex].FractionalOrder);

            // Renumbering is skipped only when the clock joins an existing integral order 0 and
            // its old order keeps other clocks. Without hasInt a new order 0 is created (+1). A
            // vacated order disappears (-1), and the orders above it move down.
            if (hasInt == false || fractionalOrderIsAlone == false)
            {
                // Example: hasInt true, diffNum 3, clocks A, B and C in orders 0, 1 and 2.
                // Resetting B, which is alone, gives diffNum 2: A stays at 0, C moves to 1, and B
                // becomes order 0 with integer 0.
                diffNum += (hasInt ? 0 : 1) - (fractionalOrderIsAlone ? 0 : 1);
                for (int i = 0; i < entries.Length; i++)
                    if (i != clockIndex)
                        entries[i].FractionalOrder = (entries[i].FractionalOrder + (hasInt ? 0 : 1) - ((fractionalOrderIsAlone || entries[i].FractionalOrder <= entries[clockIndex].FractionalOrder) ? 0 : 1)) % diffNum;
            }

            // The reset clock is exactly 0, so after a reset order 0 always denotes integral
            // values.
            hasInt = true;
            entries[clockIndex].IntegerValue = 0;
            entries[clockIndex].FractionalOrder = 0;
        }

        /// <summary>
        /// Normalizes fractional order of the clocks and integral values of zero-based fractional part clocks,
        ///  if they have reached their maximum values.
        /// </summary>
        /// <remarks>
        /// Clocks that have reached their bounds are set to the bound and share a common fractional order;
        ///  fractional orders that are no longer used are removed.
        /// </remarks>
        private void Bound()
        {
            if (supportDiagonals)
                throw new NotImplementedException();

            // Clocks past their bound, or at it with a nonzero fraction, are clamped to the bound
            // and marked with order -1. fraccounts counts the remaining clocks per order.
            bool changed = false;
            bool noFrac = true;
            int[] fraccounts = new int[diffNum];
            int bound, order;

            // Normalize
            for (bound = 0; bound < entries.Length; bound++)
                if ((entries[bound].IntegerValue > maxValues[bound]) || ((entries[bound].IntegerValue == maxValues[bound]) && (!hasInt || entries[bound].FractionalOrder != 0)))
                {
                    // The clamped clock now stands for every value above its bound; the indexer
                    // shows it as an interval open up to int.MaxValue.
                    entries[bound].IntegerValue = maxValues[bound];
                    entries[bound].FractionalOrder = -1;
                    changed = true;
                }
                else
                {
                    // fraccounts records which orders are still in use after clamping, so that
                    // unused ones can be dropped.
                    fraccounts[entries[bound].FractionalOrder]++;
                    noFrac = false;
                }

            // If not changed, nothing further to do
            if (!changed)
                return;

            // If all clocks have reached their bounds, integral flag is unset
            if (noFrac == true)
            {
                // With every clock clamped, none is integral, so one non-integral order 0 holds
                // them all. For example, maxValues {1, 2} gives clocks in (1, ∞) and (2, ∞).
                hasInt = false;
                diffNum = 1;
                for (bound = 0; bound < entries.Length; bound++)
                    entries[bound].FractionalOrder = 0;
                return;
            }

            // Otherwise reallocate the orders of the remaining clocks, dropping the unused ones
            int @new = hasInt ? 1 : 0;
            // @new is the order given to clamped clocks: the lowest order without an integral
            // value, which is 1 with hasInt and 0 otherwise. diffNum restarts at 1 for that order
            // and grows by one per order still in use.
            diffNum = 1;
            int[] newindices = new int[fraccounts.Length];
            // diminish is the shift for the following orders. It gets +1 once from @new onward to
            // make room for the clamped order, and -1 for each unused order.
            int diminish = 0;
            for (int fOrder = 0; fOrder < fraccounts.Length; fOrder++)
            {
                if (fOrder == @new)
                    diminish++;

                if (fraccounts[fOrder] == 0)
                    diminish--;
                else
                {
                    // Example: hasInt true, orders 0, 1 and 2 used by A, B and C, with B clamped.
                    // Then fraccounts is {1, 0, 1}, newindices maps 0 to 0 and 2 to 2, B takes
                    // @new = 1, and diffNum is 3.
                    newindices[fOrder] = fOrder + diminish;
                    diffNum++;
                }
            }

            // Commit the order change
            for (int i = 0; i < entries.Length; i++)
                entries[i].FractionalOrder = entries[i].FractionalOrder == -1 ? @new : newindices[entries[i].FractionalOrder];
        }

        /// <summary>
        /// Gets the maximum possible delay of the current clock valuation.
        /// </summary>
        /// <returns>
        /// The maximum delay in scaled units for the current clock valuation if all clocks are bounded,
        /// otherwise <see cref="int.MaxValue"/>.
        /// </returns>
        public int GetMaxDelay()
        {
            // The result is the largest scaled delay any clock needs to get just past its bound:
            // maxValues[i] * Denominator reaches the bound and +1 steps beyond it. Example: with
            // diffNum 1, hasInt true and a clock at 0 with bound 2, this gives 2 * 2 + 1 - 0 = 5
            // steps: 0, (0,1), 1, (1,2), 2, (2,∞).
            int ret = 0;

            for (int i = 0; i < entries.Length; i++)
            {
                // One unbounded clock makes the whole delay unbounded; int.MaxValue is the value
                // Delay(int) handles specially.
                if (maxValues[i] == int.MaxValue)
                    return int.MaxValue;

                int val = maxValues[i] * Denominator + 1 - GetScaledValue(i);
                if (val > ret)
                    ret = val;
            }

            return ret;
        }

        /// <summary>
        /// Gets the denominator of the implemented valuation space, given the current state of the region.
        /// </summary>
        /// <remarks>
        /// <code>
        /// Denominator = 2 * diffNum
        /// </code>
        /// </remarks>
        public int Denominator
        {
            // Scaled values are in units of 1/Denominator. With diffNum 3 the denominator is 6,
            // and order k sits at 2k/6 past the integer part when hasInt holds, else at (2k +
            // 1)/6.
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return 2 * diffNum; }
        }

        /// <summary>
        /// Gets the scaled value of the clock specified.
        /// </summary>
        /// <remarks>
        /// The result is <c>intValue * Denominator + fractionalOrder * 2 + (hasInt ? 0 : 1)</c>.
        /// </remarks>
        /// <param name="clockIndex"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public int GetScaledValue(int clockIndex) =>
            entries[clockIndex].IntegerValue * Denominator + 2 * entries[clockIndex].FractionalOrder + (hasInt ? 0 : 1);

        /// <summary>
        /// Gets the clock valuation of the clock specified as an interval.
        /// </summary>
        /// <remarks>
        /// If the clock has an integral value, the interval contains only that value. Otherwise it is the open
        /// interval between the clock's integral value and the next integer, or unbounded above if the clock
        /// has reached its upper bound.
        /// </remarks>
        /// <param name="clockIndex"></param>
        public Int32Interval this[int clockIndex]
        {
            get
            {
                // Only with hasInt does order 0 mean an integral value; every other clock lies
                // strictly between two integers.
                if (hasInt && entries[clockIndex].FractionalOrder == 0)
                    return new Int32Interval(entries[clockIndex].IntegerValue);

                // A non-integral clock at its bound was clamped by Bound, so it covers every value
                // above the bound.
                int val = entries[clockIndex].IntegerValue;
                return new Int32Interval(
                    new Int32LowerBound(val, false),
                    new Int32UpperBound(val == maxValues[clockIndex] ? int.MaxValue : val + 1, false));
            }
        }

        /// <summary>
        /// Gets the hash code of this clock valuation set.
        /// </summary>
        /// <returns>
        /// The hash code of this clock valuation set.
        /// </returns>
        public override int GetHashCode()
        {
            // Hashes the same fields that Equals compares, so equal regions get equal hash codes.
            int hashCode = 6519519;

            if (hasInt)
                hashCode += 56701242;

            hashCode = hashCode * 31 + diffNum;
            for (int i = 0; i < entries.Length; i++)
            {
                hashCode = hashCode * 31 + entries[i].IntegerValue;
                hashCode = hashCode * 31 + entries[i].FractionalOrder;
            }

            return hashCode;
        }

        /// <summary>
        /// Returns whether the object <paramref name="obj"/> is equal to this clock valuation set.
        /// </summary>
        /// <param name="obj">
        /// Any object.
        /// </param>
        /// <returns>
        /// True if and only if the object <paramref name="obj"/> is a region equal to this clock valuation set.
        /// </returns>
        public override bool Equals(object obj) =>
            obj is Region && Equals((Region)obj);

        /// <summary>
        /// Returns whether the clock valuation set <paramref name="other"/> is equal to this
        ///  clock valuation set.
        /// </summary>
        /// <param name="other">
        /// A clock valuation set.
        /// </param>
        /// <returns>
        /// True if and only if the region <paramref name="other"/> is equal to this region.
        /// </returns>
        public bool Equals(Region other) =>
            Equals(ref other);

        /// <summary>
        /// Returns whether the clock valuation set <paramref name="other"/> is equal to this
        ///  clock valuation set.
        /// </summary>
        /// <param name="other">
        ///  A clock valuation set.
        /// </param>
        /// <returns>
        ///  True if and only if the region <paramref name="other"/> is equal to this region.
        /// </returns>
        public bool Equals(ref Region other)
        {
            // Only the number of bounds is compared, not their values, so regions with the same
            // entries over different bounds compare equal.
            if (hasInt != other.hasInt || diffNum != other.diffNum || maxValues.Length != other.maxValues.Length)
                return false;

            for (int bound = 0; bound < entries.Length; bound++)
            {
                if (entries[bound].IntegerValue != other.entries[bound].IntegerValue)
                    return false;

                if (entries[bound].FractionalOrder != other.entries[bound].FractionalOrder)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex"/> equals to <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex">
        /// The clock index.
        /// </param>
        /// <param name="value">
        /// The clock value to check.
        /// </param>
        /// <returns>
        /// True if and only if the zone has a set of clock valuations in which <paramref name="clockIndex"/> equals <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockEqual(int clockIndex, int value) => hasInt && entries[clockIndex].IntegerValue == value && entries[clockIndex].FractionalOrder == 0;

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex"/> differs from <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex">
        /// The clock index.
        /// </param>
        /// <param name="value">
        /// The clock value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation that <paramref name="clockIndex"/> differs from <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockNotEqual(int clockIndex, int value) => !hasInt || entries[clockIndex].IntegerValue != value || entries[clockIndex].FractionalOrder != 0;

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex"/> is less than <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex">
        /// The clock index.
        /// </param>
        /// <param name="value">
        /// The clock value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex"/> is less than <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockLessThan(int clockIndex, int value) => entries[clockIndex].IntegerValue < value;

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex"/> is less than or equal to <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex">
        /// The clock index.
        /// </param>
        /// <param name="value">
        /// The clock value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex"/>
        /// is less or equal to <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockLessThanOrEqual(int clockIndex, int value) => entries[clockIndex].IntegerValue < value || (hasInt && entries[clockIndex].IntegerValue == value && entries[clockIndex].FractionalOrder == 0);

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex"/> is greater than <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex">
        /// The clock index.
        /// </param>
        /// <param name="value">
        /// The clock value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex"/> is greater than <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockGreaterThan(int clockIndex, int value) => entries[clockIndex].IntegerValue > value || (entries[clockIndex].IntegerValue == value && (!hasInt || entries[clockIndex].FractionalOrder != 0));

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex"/> is greater than or equal to <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex">
        /// The clock index.
        /// </param>
        /// <param name="value">
        /// The clock value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex"/>
        /// is greater than or equal to <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockGreaterThanOrEqual(int clockIndex, int value) => entries[clockIndex].IntegerValue >= value;

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex1"/> minus clock <paramref name="clockIndex2"/> equals <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex1">
        /// The index of the minuend clock.
        /// </param>
        /// <param name="clockIndex2">
        /// The index of the subtrahend clock.
        /// </param>
        /// <param name="value">
        /// The difference value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex1"/> minus <paramref name="clockIndex2"/>
        /// equals <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockDifferenceEqual(int clockIndex1, int clockIndex2, int value) => (entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue == value) && entries[clockIndex1].FractionalOrder == entries[clockIndex2].FractionalOrder;

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex1"/> minus clock <paramref name="clockIndex2"/> differs <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex1">
        /// The index of the minuend clock.
        /// </param>
        /// <param name="clockIndex2">
        /// The index of the subtrahend clock.
        /// </param>
        /// <param name="value">
        /// The difference value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex1"/> minus <paramref name="clockIndex2"/>
        /// differs from <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockDifferenceNotEqual(int clockIndex1, int clockIndex2, int value) => (entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue != value) || entries[clockIndex1].FractionalOrder != entries[clockIndex2].FractionalOrder;

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex1"/> minus clock <paramref name="clockIndex2"/> is less than <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex1">
        /// The index of the minuend clock.
        /// </param>
        /// <param name="clockIndex2">
        /// The index of the subtrahend clock.
        /// </param>
        /// <param name="value">
        /// The difference value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex1"/> minus <paramref name="clockIndex2"/>
        /// is less than <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockDifferenceLessThan(int clockIndex1, int clockIndex2, int value)
        {
            // Within a region, x1 − x2 lies strictly between lowerDiff − 1 and lowerDiff + 1 and
            // equals lowerDiff only when both orders match. The order comparison settles the case
            // lowerDiff == value. Example: x1 = 3 exactly and x2 in (2, 3) give lowerDiff 1 and x1
            // − x2 in (0, 1), which is below 1.
            int lowerDiff = entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue;
            return lowerDiff < value || (lowerDiff == value && entries[clockIndex1].FractionalOrder < entries[clockIndex2].FractionalOrder);
        }

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex1"/> minus clock <paramref name="clockIndex2"/> is less than or equal to <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex1">
        /// The index of the minuend clock.
        /// </param>
        /// <param name="clockIndex2">
        /// The index of the subtrahend clock.
        /// </param>
        /// <param name="value">
        /// The difference value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex1"/> minus <paramref name="clockIndex2"/>
        /// is less or equal to <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockDifferenceLessThanOrEqual(int clockIndex1, int clockIndex2, int value)
        {
            // Equal orders mean equal fractions, so the difference is exactly lowerDiff and meets
            // value.
            int lowerDiff = entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue;
            return lowerDiff < value || (lowerDiff == value && entries[clockIndex1].FractionalOrder <= entries[clockIndex2].FractionalOrder);
        }

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex1"/> minus clock <paramref name="clockIndex2"/> is greater than <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex1">
        /// The index of the minuend clock.
        /// </param>
        /// <param name="clockIndex2">
        /// The index of the subtrahend clock.
        /// </param>
        /// <param name="value">
        /// The difference value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex1"/> minus <paramref name="clockIndex2"/>
        /// is greater than <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockDifferenceGreaterThan(int clockIndex1, int clockIndex2, int value)
        {
            // A greater order for the first clock means a greater fraction, so the difference
            // exceeds lowerDiff.
            int lowerDiff = entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue;
            return lowerDiff > value || (lowerDiff == value && entries[clockIndex1].FractionalOrder > entries[clockIndex2].FractionalOrder);
        }

        /// <summary>
        /// Returns whether for this clock valuation set, clock <paramref name="clockIndex1"/> minus clock <paramref name="clockIndex2"/> is greater than or equal to <paramref name="value"/>.
        /// </summary>
        /// <param name="clockIndex1">
        /// The index of the minuend clock.
        /// </param>
        /// <param name="clockIndex2">
        /// The index of the subtrahend clock.
        /// </param>
        /// <param name="value">
        /// The difference value to check.
        /// </param>
        /// <returns>
        /// True if and only if the set contains a clock valuation where <paramref name="clockIndex1"/> minus <paramref name="clockIndex2"/>
        /// is greater than or equal to <paramref name="value"/>.
        /// </returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsClockDifferenceGreaterThanOrEqual(int clockIndex1, int clockIndex2, int value)
        {
            int lowerDiff = entries[clockIndex1].IntegerValue - entries[clockIndex2].IntegerValue;
            return lowerDiff > value || (lowerDiff == value && entries[clockIndex1].FractionalOrder >= entries[clockIndex2].FractionalOrder);
        }

        /// <summary>
        /// Returns the string representation of this object using the current culture.
        /// </summary>
        /// <returns>The string representation of this object.</returns>
        public override string ToString()
        {
            return ToString(null, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Returns the string representation of this object using the format specifier and a given culture.
        /// </summary>
        /// <param name="format">
        /// If the format contains <c>clockNames: ["clock1", "clock2", ..., "clockN"]</c>, then
        /// the given names are used instead of "CK" for the clock with index K;
        /// further clock names are ignored.
        /// </param>
        /// <param name="formatProvider">A provider of specific formatting rules.</param>
        /// <returns>The string representation of this object.</returns>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            StringBuilder ret = new StringBuilder("{ ");
            // The list separator comes from the culture: the provider itself if it is a
            // CultureInfo, else its CultureInfo format, else the current culture.
            string listSep = ((CultureInfo)(formatProvider as CultureInfo ?? formatProvider?.GetFormat(typeof(CultureInfo)) ?? CultureInfo.CurrentCulture)).TextInfo.ListSeparator + " ";

            List<string> varname = new List<string>();
            int lookat;
            // Names are read only after the exact text clockNames: [ followed by a double quote,
            // with this spacing.
            if (format != null && (lookat = format.IndexOf("clockNames: [\"")) >= 0)
            {
                // 13 is the length of clockNames: [, so lookat lands on the opening quote of the
                // first name.
                lookat += 13;
                while (lookat >= 0 && lookat < format.Length)
                {
                    if (format[lookat] == '"')
                    {
                        int end = format.IndexOf('\"', lookat + 1);
                        varname.Add(format.Substring(lookat + 1, end - lookat - 1));
                        // Searching from end + 2 skips the separator after a name. For clockNames:
                        // ["x", "y"] this finds the quote before y; if no further quote follows,
                        // IndexOf returns -1 and the loop ends.
                        lookat = format.IndexOf('\"', end + 2);
                    }
                    else
                    {
                        break;
                    }
                }
            }
            // Extra names are dropped and missing ones default to CK for clock index K: two names
            // x and y for four clocks give x, y, C2, C3.
            while (varname.Count > maxValues.Length)
                varname.RemoveAt(varname.Count - 1);
            while (varname.Count < maxValues.Length)
                varname.Add("C" + varname.Count.ToString(CultureInfo.InvariantCulture));

            for (int i = 0; i < maxValues.Length; i++)
            {
                ret.Append(varname[i]);
                Int32Interval val = this[i];
                if (val.IsSingleton)
                    ret.Append(" = ").Append(val.LowerBound.Value.ToString(formatProvider));
                else
                    ret.Append(" ∈ ").Append(val.ToString(formatProvider));
                if (i != maxValues.Length - 1)
                    ret.Append(listSep);
            }

            bool first = true;
            // Lists the fractional-part ordering from order 1 upward. The first clock opens with
            // "0 < ", clocks sharing an order are joined with " = ", and a new order starts with "
            // < ", as in 0 < y−⌊y⌋ = z−⌊z⌋ < x−⌊x⌋.
            for (int fracOrder = 1; fracOrder <= maxValues.Length; fracOrder++)
            {
                bool fracAlone = true;

                for (int clockIndex = 0; clockIndex < entries.Length; clockIndex++)
                    if (entries[clockIndex].FractionalOrder == fracOrder)
                    {
                        if (first)
                        {
                            ret.Append(listSep).Append("0 < ");
                            first = false;
                        }
                        else if (!fracAlone)
                            ret.Append(" = ");
                        else
                            ret.Append(" < ");

                        ret.Append(varname[clockIndex]).Append("−⌊").Append(varname[clockIndex]).Append('⌋');

                        fracAlone = false;
                    }
            }

            return ret.Append(" }").ToString();
        }
    }
}
