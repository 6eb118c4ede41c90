/*
 * Represents a value chosen nondeterministically between two bounds, where each bound is a formula
 * or is absent for infinity, and implements the Formula operations for it. Serialize and
 * Deserialize mirror each other field for field after the kind byte. Optimize and Replace rebuild
 * the interval from transformed bounds, while Variables and Contains search both bounds. Evaluate
 * and Compile throw, and ContainsInterval reports true, so a tree holding an interval can be
 * recognized before either is tried. Format delegates to an OperatorInfo when one is given and
 * otherwise writes bracket notation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pelrifen.Exploration.Formulas
{
    /// <summary>
    /// A nondeterministic value from an interval. A null bound is infinite.
    /// </summary>
    public sealed class Interval : Formula
    {
        /// <summary>
        /// An absent bound means infinity in that direction. Its inclusiveness flag is then false,
        /// because the constructor forces it.
        /// </summary>
        private readonly Formula lowerBound;
        private readonly bool lowerBoundIsInclusive;
        private readonly Formula upperBound;
        private readonly bool upperBoundIsInclusive;

        public Interval(Formula lowerBound, bool lowerBoundIsInclusive, Formula upperBound, bool upperBoundIsInclusive)
        {
            this.lowerBound = lowerBound;
            // An absent bound is never inclusive. For example, new Interval(null, true, x, true)
            // stores false for the lower flag and formats as (-inf, x]. Because of this, Equals
            // and GetHashCode treat the two flag values of an absent bound alike.
            this.lowerBoundIsInclusive = lowerBound != null && lowerBoundIsInclusive;
            this.upperBound = upperBound;
            this.upperBoundIsInclusive = upperBound != null && upperBoundIsInclusive;
        }

        /// <summary>
        /// Layout is the kind byte, then for each bound a presence flag, the bound if present and
        /// its inclusiveness.
        /// </summary>
        public override void Serialize(BinaryWriter writer)
        {
            writer.Write((byte)FormulaType.Interval);
            writer.Write(lowerBound != null);
            lowerBound?.Serialize(writer);
            // The flag is written even when the bound is absent, so the reader reads it
            // unconditionally.
            writer.Write(lowerBoundIsInclusive);
            writer.Write(upperBound != null);
            upperBound?.Serialize(writer);
            writer.Write(upperBoundIsInclusive);
        }

        /// <summary>
        /// Reading starts just after the kind byte, which Serialize writes but this method does not
        /// consume. The order of reads must match the order of writes in Serialize.
        /// </summary>
        public new static Formula Deserialize(BinaryReader reader)
        {
            var lower = reader.ReadBoolean() ? Formula.Deserialize(reader) : null;
            var lowerInclusive = reader.ReadBoolean();
            var upper = reader.ReadBoolean() ? Formula.Deserialize(reader) : null;
            var upperInclusive = reader.ReadBoolean();
            // The constructor normalizes the flags again, so a stored true for a missing bound is
            // dropped.
            return new Interval(lower, lowerInclusive, upper, upperInclusive);
        }

        public override Formula Optimize()
        {
            // A new interval is returned even when nothing changes. Absent bounds stay absent and
            // keep their false flags.
            return new Interval(lowerBound?.Optimize(), lowerBoundIsInclusive, upperBound?.Optimize(), upperBoundIsInclusive);
        }

        public override IEnumerable<int> Variables
        {
            get
            {
                // Lower-bound variables come first. A variable used in both bounds appears twice.
                var lower = lowerBound == null ? Enumerable.Empty<int>() : lowerBound.Variables;
                var upper = upperBound == null ? Enumerable.Empty<int>() : upperBound.Variables;
                return lower.Concat(upper);
            }
        }

        public override bool Contains(Operator op) => (lowerBound != null && lowerBound.Contains(op)) || (upperBound != null && upperBound.Contains(op));

        public override bool ContainsInterval => true;

        public override Formula Replace(Func<Formula, Formula> replacement)
        {
            // The bounds are replaced first, and the rebuilt interval is then passed to
            // replacement. The callback therefore sees the transformed bounds, and its result
            // stands for the whole node.
            return replacement(new Interval(lowerBound?.Replace(replacement), lowerBoundIsInclusive, upperBound?.Replace(replacement), upperBoundIsInclusive));
        }

        /// <summary>
        /// An interval stands for a nondeterministic choice, which has no single value.
        /// </summary>
        public override object Evaluate(Func<int, object> variableValues)
        {
            throw new InvalidOperationException();
        }

        public override System.Linq.Expressions.Expression Compile(Func<int, System.Linq.Expressions.Expression> getVariableAccessExpression)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// With an OperatorInfo, the interval is formatted by its FormatInterval. Without one
        /// (as FormatInterval calls back), it is written as [l, u], (l, u], ... with the bounds
        /// formatted under the default rules and -inf/inf for infinite bounds.
        /// </summary>
        public override void Format(ITextStream stream, OperatorInfo opInfo, Func<int, string> getVariableName, Func<int, string> getConstantName, IFormatProvider provider)
        {
            if (opInfo != null)
            {
                opInfo.FormatInterval(this, stream, getVariableName, getConstantName, provider);
                return;
            }

            // The bracket follows the stored flag, which is always false for an absent bound, so
            // infinite ends print as ( or ).
            stream.Write(lowerBoundIsInclusive ? '[' : '(');
            if (lowerBound == null)
                stream.Write("-inf");
            else
                lowerBound.Format(stream, OperatorInfo.Default, getVariableName, getConstantName, provider);
            stream.Write(", ");
            if (upperBound == null)
                stream.Write("inf");
            else
                upperBound.Format(stream, OperatorInfo.Default, getVariableName, getConstantName, provider);
            stream.Write(upperBoundIsInclusive ? ']' : ')');
        }

        public override int GetHashCode()
        {
            // Each field is folded in by multiplying by 31 and adding. An absent bound contributes
            // 0. The same four fields are compared in Equals, so equal intervals hash alike.
            var h = 406390413;
            h = h * 31 + (lowerBound?.GetHashCode() ?? 0);
            h = h * 31 + (lowerBoundIsInclusive ? 1 : 0);
            h = h * 31 + (upperBound?.GetHashCode() ?? 0);
            h = h * 31 + (upperBoundIsInclusive ? 1 : 0);
            return h;
        }

        public override bool Equals(Formula other)
        {
            // object.Equals handles absent bounds: two null bounds are equal, while a null bound
            // and a present one are not.
            return other is Interval interval
                && object.Equals(interval.lowerBound, lowerBound) && interval.lowerBoundIsInclusive == lowerBoundIsInclusive
                && object.Equals(interval.upperBound, upperBound) && interval.upperBoundIsInclusive == upperBoundIsInclusive;
        }

        public Formula LowerBound => lowerBound;

        public bool LowerBoundIsInclusive => lowerBoundIsInclusive;

        /// <summary>
        /// True exactly when the lower bound is absent, in which case LowerBound returns null.
        /// </summary>
        public bool LowerBoundIsInfinity => lowerBound == null;

        public Formula UpperBound => upperBound;

        public bool UpperBoundIsInclusive => upperBoundIsInclusive;

        /// <summary>
        /// True exactly when the upper bound is absent, in which case UpperBound returns null and
        /// UpperBoundIsInclusive is false.
        /// </summary>
        public bool UpperBoundIsInfinity => upperBound == null;
    }
}
