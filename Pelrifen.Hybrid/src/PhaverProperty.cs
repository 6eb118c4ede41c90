/*
 * Recognises a property asking for the maximum probability, from the initial states, of reaching a
 * target while avoiding a set, optionally within an upper time bound. It stores the result as
 * avoid expression, target expression, time bound and optimisation direction. IsCompatible is the
 * entry point: it returns null for any other shape, and otherwise a new instance. The two
 * expression indices start unset and must be assigned through their setters before their getters
 * are read. The name and the indices play no part in equality or hashing.
 */
using Pelrifen.Expressions;
using System;

namespace Pelrifen.Hybrid
{
    internal sealed class PhaverProperty : IEquatable<PhaverProperty>
    {
        private readonly string name;
        private readonly Pelrifen.Expressions.Expression avoidExpression;
        private readonly Pelrifen.Expressions.Expression targetExpression;
        private int avoidExpressionIndex;
        private int targetExpressionIndex;
        private readonly Rational? timeBound;
        private readonly Pelrifen.Expressions.NondeterminismResolution minMax;

        /// <summary>
        /// The name and both expressions are required. A null timeBound means the reachability is
        /// not limited in time.
        /// </summary>
        public PhaverProperty(string name, Pelrifen.Expressions.Expression avoidExpression, Pelrifen.Expressions.Expression targetExpression, Rational? timeBound, Pelrifen.Expressions.NondeterminismResolution minMax)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }
            if (avoidExpression == null)
            {
                throw new ArgumentNullException(nameof(avoidExpression));
            }
            if (targetExpression == null)
            {
                throw new ArgumentNullException(nameof(targetExpression));
            }

            this.name = name;
            this.avoidExpression = avoidExpression;
            this.targetExpression = targetExpression;
            // The value -1 marks an index that has not been assigned yet. The getters throw while
            // the value stays -1.
            avoidExpressionIndex = -1;
            targetExpressionIndex = -1;
            this.timeBound = timeBound;
            this.minMax = minMax;
        }

        public void SetAvoidExpressionIndex(int avoidExpressionIndex)
        {
            // Negative values are rejected, which also keeps -1 reserved as the unset marker, so
            // an index cannot be reset once assigned.
            if (avoidExpressionIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(avoidExpressionIndex));
            }

            this.avoidExpressionIndex = avoidExpressionIndex;
        }

        public void SetTargetExpressionIndex(int targetExpressionIndex)
        {
            if (targetExpressionIndex < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(targetExpressionIndex));
            }

            this.targetExpressionIndex = targetExpressionIndex;
        }

        public static PhaverProperty IsCompatible(Pelrifen.Expressions.Property property)
        {
            // The property itself must be non-null, because its Expression is read without a
            // check. The filter must range over the initial-state predicate and carry a
            // probability value, or null is returned.
            Pelrifen.Expressions.PropertyFilter filter = property.Expression as Pelrifen.Expressions.PropertyFilter;
            if (filter == null)
            {
                return null;
            }
            if (!(filter.States is Pelrifen.Expressions.InitialStatePredicate))
            {
                return null;
            }
            Pelrifen.Expressions.ProbabilityValue probabilityValue = filter.Values as Pelrifen.Expressions.ProbabilityValue;
            if (probabilityValue != null)
            {
                // Any probability value other than the maximum variant is treated as Minimize,
                // which is rejected further down.
                Pelrifen.Expressions.NondeterminismResolution minMax = probabilityValue is Pelrifen.Expressions.MaximumProbabilityValue ? Pelrifen.Expressions.NondeterminismResolution.Maximize : Pelrifen.Expressions.NondeterminismResolution.Minimize;
                Pelrifen.Expressions.PathOperator pathOperator;
                Pelrifen.Expressions.Expression avoidExpression;
                Pelrifen.Expressions.Expression targetExpression;
                Pelrifen.Expressions.Eventually eventually = probabilityValue.Expression as Pelrifen.Expressions.Eventually;
                if (eventually != null)
                {
                    pathOperator = eventually;
                    // Eventually is handled as an until with nothing to avoid: for example, F goal
                    // becomes avoid false and target goal.
                    avoidExpression = new Pelrifen.Expressions.BooleanValue(false, eventually.Location);
                    targetExpression = eventually.Expression;
                }
                else
                {
                    Pelrifen.Expressions.Until until = probabilityValue.Expression as Pelrifen.Expressions.Until;
                    if (until != null)
                    {
                        pathOperator = until;
                        // For example, safe U goal gives avoid !safe and target goal. A left side
                        // equal to literal true gives avoid false rather than !true.
                        avoidExpression = Pelrifen.Expressions.BooleanValue.True.Equals(until.Left) ? new Pelrifen.Expressions.BooleanValue(false, until.Location) : new Pelrifen.Expressions.BooleanNot(until.Left, until.Left.Location);
                        targetExpression = until.Right;
                    }
                    else
                    {
                        return null;
                    }
                }
                // The accepted bounds are no step bound, no reward bounds, and a time bound that
                // is either absent or has the form <= c, with no lower bound and an inclusive
                // upper bound. For example, U[1,5] is rejected for its lower bound, and U<5 is
                // rejected because its upper bound is exclusive.
                if (!pathOperator.StepBounds.IsRealLine || (!pathOperator.TimeBounds.IsRealLine && (pathOperator.TimeBounds.Lower != null || pathOperator.TimeBounds.Upper == null || !pathOperator.TimeBounds.IsUpperInclusive)) || pathOperator.RewardBounds.Length != 0)
                {
                    return null;
                }
                // Nested property operators inside the avoid or target expression make the
                // property unsupported.
                if (avoidExpression.ContainsPropertyOperator() || targetExpression.ContainsPropertyOperator())
                {
                    return null;
                }
                Rational? timeBound;
                if (pathOperator.TimeBounds.Upper == null)
                {
                    timeBound = null;
                }
                else
                {
                    // The upper bound must fold to a numeric constant through Optimize. Any bound
                    // that stays symbolic after folding yields null.
                    Pelrifen.Expressions.NumericValue optimizedTimeBound = pathOperator.TimeBounds.Upper.Optimize() as Pelrifen.Expressions.NumericValue;
                    if (optimizedTimeBound != null)
                    {
                        timeBound = optimizedTimeBound.Value;
                    }
                    else
                    {
                        return null;
                    }
                }
                // Only maximum-probability queries survive this check. A minimum query returns
                // null even when every earlier check passed.
                if (minMax == Pelrifen.Expressions.NondeterminismResolution.Minimize)
                {
                    return null;
                }
                return new PhaverProperty(property.Name, avoidExpression, targetExpression, timeBound, minMax);
            }

            return null;
        }

        public override int GetHashCode()
        {
            // The avoid and target hashes are added, so swapping the two expressions gives the
            // same hash. This stays consistent with Equals because equal fields produce equal
            // hashes. The name and the indices are left out, matching Equals.
            return ((456249279 + avoidExpression.GetHashCode() + targetExpression.GetHashCode()) * 31 + timeBound.GetHashCode()) * 31 + minMax.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PhaverProperty);
        }

        public bool Equals(PhaverProperty other)
        {
            // The name is not compared, so two properties with different names but the same
            // expressions, bound and direction are equal.
            return other != null &&
                   Equals(other.avoidExpression, avoidExpression) &&
                   Equals(other.targetExpression, targetExpression) &&
                   other.timeBound == timeBound &&
                   other.minMax == minMax;
        }

        public string Name
        {
            get
            {
                return name;
            }
        }

        public Pelrifen.Expressions.Expression AvoidExpression
        {
            get
            {
                return avoidExpression;
            }
        }

        public int AvoidExpressionIndex
        {
            get
            {
                // Reading the index before SetAvoidExpressionIndex has been called throws
                // InvalidOperationException.
                if (avoidExpressionIndex == -1)
                {
                    throw new InvalidOperationException();
                }
                return avoidExpressionIndex;
            }
        }

        public Pelrifen.Expressions.Expression TargetExpression
        {
            get
            {
                return targetExpression;
            }
        }

        public int TargetExpressionIndex
        {
            get
            {
                // Reading the index before SetTargetExpressionIndex has been called throws
                // InvalidOperationException.
                if (targetExpressionIndex == -1)
                {
                    throw new InvalidOperationException();
                }
                return targetExpressionIndex;
            }
        }

        public Rational? TimeBound
        {
            get
            {
                return timeBound;
            }
        }

        public Pelrifen.Expressions.NondeterminismResolution MinMax
        {
            get
            {
                return minMax;
            }
        }
    }
}
