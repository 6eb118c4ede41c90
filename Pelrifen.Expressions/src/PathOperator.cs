/*
 * Base for path formulas: it holds optional step and time intervals and a list of reward bounds,
 * and supplies the shared parts of serialization, deserialization, child enumeration, validation,
 * hashing and equality that the unary and binary path operators extend. Every path operator has
 * boolean type, is never constant and is classed as containing a property operator. Serialization
 * writes only intervals that restrict something. Deserialize reads the bounds under a pushed
 * context value and then calls a constructor delegate supplied by the subclass. The nested
 * RewardBound pairs a reward expression and accumulation flags with an interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Expressions
{
    public abstract class PathOperator : Expression
    {
        #region Properties

        /// <summary>
        /// An interval whose IsRealLine is true means no step limit. Lower and Upper may each be
        /// null, which gives a one-sided interval.
        /// </summary>
        protected readonly ExpressionInterval stepBounds;

        protected readonly ExpressionInterval timeBounds;

        /// <summary>
        /// Never null after construction; an empty array means no reward bounds. Hashing sums the
        /// entries, so their order does not affect the hash.
        /// </summary>
        protected readonly RewardBound[] rewardBounds;


        public ExpressionInterval StepBounds => stepBounds;

        public ExpressionInterval TimeBounds => timeBounds;

        public RewardBound[] RewardBounds => rewardBounds;

        #endregion

        #region Constructors

        /// <summary>
        /// Only the reward bound array is checked for null, so callers with no reward bounds must
        /// pass an empty array, as Deserialize does.
        /// </summary>
        protected PathOperator(ExpressionInterval stepBounds, ExpressionInterval timeBounds, RewardBound[] rewardBounds, ILocation location) : base(location)
        {
            if (rewardBounds == null)
                throw new ArgumentNullException(nameof(rewardBounds));

            this.stepBounds = stepBounds;
            this.timeBounds = timeBounds;
            this.rewardBounds = rewardBounds;
        }

        #endregion

        #region Extensibility

        /// <summary>
        /// Abstract; each concrete path operator implements it to produce an operator carrying
        /// newRewardBounds in place of its current reward bounds.
        /// </summary>
        public abstract PathOperator ReplaceRewardBounds(RewardBound[] newRewardBounds);

        #endregion

        #region Serialization

        public override void GetObjectData(ISerializer serializer)
        {
            // Unbounded intervals are left out entirely. This matches Deserialize, which rejects a
            // stored interval that is the whole real line.
            if (!stepBounds.IsRealLine)
                serializer.AddValue("step-bounds", stepBounds);
            if (!timeBounds.IsRealLine)
                serializer.AddValue("time-bounds", timeBounds);
            // Reward bounds whose interval is the whole real line are dropped, and the attribute
            // is left out when none remain. For example, bounds [A with [0,5], B unbounded]
            // serialize as just [A], so B does not survive a round trip.
            var rewardBoundsNotNull = rewardBounds.Where(rb => !rb.Bounds.IsRealLine).ToArray();
            if (rewardBoundsNotNull.Length > 0)
                serializer.AddValue("reward-bounds", rewardBoundsNotNull);
        }

        /// <summary>
        /// Subclasses call this after reading their own operands. constructor receives the parsed
        /// intervals, a non-null reward bound array and this object's location, and its result is
        /// returned unchanged.
        /// </summary>
        protected static Expression Deserialize(IDeserializer deserializer, Serialization.Location location, 
            Func<ExpressionInterval,ExpressionInterval,RewardBound[],ILocation,Expression> constructor, string n, string name)
        {
            var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            var iloc = new SerializationLocation(documentPart, location);

            // The bound expressions are read with "is-property-expression" set to false for the
            // whole using block, and the constructor delegate also runs inside it.
            using (deserializer.PushContextValue("is-property-expression", false))
            {
                // An absent attribute leaves the default-constructed interval in place; the
                // IsRealLine check below applies only to an interval written explicitly.
                var stepBounds = new ExpressionInterval();
                if (deserializer.HasValue("step-bounds"))
                {
                    if (!deserializer.TryGetValue("step-bounds", out stepBounds))
                        throw new ErrorException(string.Empty, $"Error reading the \"step-bounds\" attribute of a{n} {name}.",
                            new SerializationLocation(documentPart, location.PushOnPath("step-bounds")));
                    // An explicit interval with neither end is an error rather than being treated
                    // like a missing one.
                    if (stepBounds.IsRealLine)
                        throw new ErrorException(string.Empty, $"The \"step-bounds\" attribute of a{n} {name} must have a lower bound, an upper bound, or both.",
                            new SerializationLocation(documentPart, location.PushOnPath("step-bounds")));
                }

                var timeBounds = new ExpressionInterval();
                if (deserializer.HasValue("time-bounds"))
                {
                    if (!deserializer.TryGetValue("time-bounds", out timeBounds))
                        throw new ErrorException(string.Empty, $"Error reading the \"time-bounds\" attribute of a{n} {name}.",
                            new SerializationLocation(documentPart, location.PushOnPath("time-bounds")));
                    if (timeBounds.IsRealLine)
                        throw new ErrorException(string.Empty, $"The \"time-bounds\" attribute of a{n} {name} must have a lower bound, an upper bound, or both.",
                            new SerializationLocation(documentPart, location.PushOnPath("time-bounds")));
                }

                // Null marks an absent attribute and becomes an empty array at the call below. An
                // attribute that is present but reads as null is an error instead.
                RewardBound[] rewardBounds = null;
                if (deserializer.HasValue("reward-bounds"))
                {
                    if (!deserializer.TryGetValue("reward-bounds", out rewardBounds))
                        throw new ErrorException(string.Empty, $"Error reading the \"reward-bounds\" attribute of a{n} {name}.",
                            new SerializationLocation(documentPart, location.PushOnPath("reward-bounds")));
                    if (rewardBounds == null)
                        throw new ErrorException(string.Empty, $"The \"reward-bounds\" attribute of a{n} {name} must not be null.",
                            new SerializationLocation(documentPart, location.PushOnPath("reward-bounds")));
                }

                return constructor(stepBounds, timeBounds, rewardBounds ?? new RewardBound[0], iloc);
            }
        }

        /// <summary>
        /// Immutable pairing of a reward expression, a set of accumulation flags and an interval,
        /// used as one entry of a path operator's reward bounds. IsValid requires an interval with
        /// at least one end, at least one flag, a numeric expression with no property operator, and
        /// interval ends that are constant and numeric.
        /// </summary>
        public sealed class RewardBound : ISerializable, IEquatable<RewardBound>
        {
            #region Properties

            private readonly Expression expression;

            private readonly RewardAccumulations accumulation;

            private readonly ExpressionInterval bounds;

            private readonly ILocation location;

            public Expression Expression => expression;

            public RewardAccumulations Accumulation => accumulation;

            public ExpressionInterval Bounds => bounds;

            public ILocation Location => location;

            #endregion

            #region Constructors

            /// <summary>
            /// Bounds and accumulation are stored unchecked; IsValid later reports an unbounded
            /// interval or an accumulation outside None..All.
            /// </summary>
            public RewardBound(Expression expression, RewardAccumulations accumulation, ExpressionInterval bounds, ILocation location)
            {
                if (expression == null)
                    throw new ArgumentNullException(nameof(expression));
                if (location == null)
                    throw new ArgumentNullException(nameof(location));

                this.expression = expression;
                this.accumulation = accumulation;
                this.bounds = bounds;
                this.location = location;
            }

            /// <summary>
            /// Reads exp, accumulate and bounds in that order and throws ErrorException at the
            /// first problem. Error locations are built from the "document-part" context value.
            /// </summary>
            public RewardBound(IDeserializer deserializer, Serialization.Location location)
            {
                var documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
                var iloc = new SerializationLocation(documentPart, location);

                if (!deserializer.HasValue("exp"))
                    throw new ErrorException(string.Empty, "A reward bound must have an \"exp\" attribute.", iloc);
                if (!deserializer.TryGetValue("exp", out expression))
                    throw new ErrorException(string.Empty, "Error reading the \"exp\" attribute of a reward bound.",
                        new SerializationLocation(documentPart, location.PushOnPath("exp")));
                if (expression == null)
                    throw new ErrorException(string.Empty, "The \"exp\" attribute of a reward bound must not be null.",
                        new SerializationLocation(documentPart, location.PushOnPath("exp")));

                if (!deserializer.HasValue("accumulate"))
                    throw new ErrorException(string.Empty, "A reward bound must have an \"accumulate\" attribute.", iloc);
                // accumulate is read as a list of strings. A null or empty list is rejected, so a
                // deserialized bound always has at least one flag.
                if (!deserializer.TryGetValue("accumulate", out string[] accumulateEntries))
                    throw new ErrorException(string.Empty, "Error reading the \"accumulate\" attribute of a reward bound.", 
                        new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                if (accumulateEntries == null || accumulateEntries.Length == 0)
                    throw new ErrorException(string.Empty, "The \"accumulate\" attribute of a reward bound must not be null.", 
                        new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                // Flags are OR-ed together, so order and repeats do not matter: ["time", "steps",
                // "time"] gives Steps | Time. An unknown string is reported at its own index, for
                // example accumulate/2.
                accumulation = RewardAccumulations.None;
                for (int i = 0; i < accumulateEntries.Length; ++i)
                {
                    if (accumulateEntries[i] == "steps")
                        accumulation |= RewardAccumulations.Steps;
                    else if (accumulateEntries[i] == "time")
                        accumulation |= RewardAccumulations.Time;
                    else if (accumulateEntries[i] == "exit")
                        accumulation |= RewardAccumulations.Exit;
                    else
                        throw new ErrorException(string.Empty, $"Invalid element \"{accumulateEntries[i]}\" in the \"accumulate\" attribute of a reward bound.", 
                            new SerializationLocation(documentPart, location.PushOnPath("accumulate").PushOnPath(i)));
                }

                if (!deserializer.HasValue("bounds"))
                    throw new ErrorException(string.Empty, "A reward bound must have a \"bounds\" attribute.", iloc);
                // No IsRealLine check happens here; an unbounded interval is reported only when
                // IsValid runs.
                if (!deserializer.TryGetValue("bounds", out bounds))
                    throw new ErrorException(string.Empty, "Error reading the \"bounds\" attribute of a reward bound.", 
                        new SerializationLocation(documentPart, location.PushOnPath("bounds")));

                // The location is built from the serialization position, so it is always non-null,
                // as the other constructor requires.
                this.location = iloc;
            }

            #endregion

            #region Serialization

            public Type SerializationType => null;

            public object GetObjectData(ContextHandler handler)
            {
                throw new InvalidOperationException();
            }

            /// <summary>
            /// accumulate is written in the fixed order steps, time, exit, with one entry per set
            /// flag. For example, Time | Steps writes ["steps", "time"] whatever order was read.
            /// </summary>
            public void GetObjectData(ISerializer serializer)
            {
                serializer.AddValue("exp", expression);
                var accumulateEntries = new List<string>(3);
                if ((accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps)
                    accumulateEntries.Add("steps");
                if ((accumulation & RewardAccumulations.Time) == RewardAccumulations.Time)
                    accumulateEntries.Add("time");
                if ((accumulation & RewardAccumulations.Exit) == RewardAccumulations.Exit)
                    accumulateEntries.Add("exit");
                serializer.AddValue("accumulate", accumulateEntries);
                serializer.AddValue("bounds", bounds);
            }

            #endregion

            #region Validity

            /// <summary>
            /// The reward expression comes first, then whichever interval ends exist.
            /// PathOperator.Children includes these same expressions.
            /// </summary>
            public IEnumerable<Expression> Children
            {
                get
                {
                    yield return expression;
                    if (bounds.Lower != null)
                        yield return bounds.Lower;
                    if (bounds.Upper != null)
                        yield return bounds.Upper;
                }
            }

            /// <summary>
            /// With checkChildren false the children are not validated here, and childrenAreValid
            /// is true. The type and constancy checks on the children still run.
            /// </summary>
            public bool IsValid(ComponentErrorHandler eh, bool checkChildren = true)
            {
                var childrenAreValid = !checkChildren || Children.All(child => child.IsValid(eh));
                var isValid = true;

                if (bounds.IsRealLine)
                {
                    eh(string.Empty, "A reward bound must have a lower bound, an upper bound, or both.", Severity.Error, location);
                    isValid = false;
                }

                // Rejects None and any value above All, so at least one flag must be set; for
                // example, Steps | Exit passes.
                if (accumulation <= RewardAccumulations.None || accumulation > RewardAccumulations.All)
                {
                    eh(string.Empty, "Invalid reward accumulation conditions in reward bound.", Severity.Error, location);
                    isValid = false;
                }

                // The checks below read the children's types and constancy, so they run only after
                // the children passed; an invalid child suppresses these follow-on errors.
                if (childrenAreValid)
                {
                    if (!expression.Type.IsNumeric)
                    {
                        eh(string.Empty, $"Type error: expected numeric type, found \"{expression.Type}\".", Severity.Error, expression.Location);
                        isValid = false;
                    }
                    if (expression.ContainsPropertyOperator())
                    {
                        eh(string.Empty, $"The reward expression of a reward bound must not contain property operators.", Severity.Error, expression.Location);
                        isValid = false;
                    }
                    // Interval ends must be numeric and constant, and each missing end is simply
                    // skipped.
                    if (bounds.Lower != null)
                    {
                        if (!bounds.Lower.Type.IsNumeric)
                        {
                            eh(string.Empty, $"Type error: expected numeric type, found \"{bounds.Lower.Type}\".", Severity.Error, bounds.Lower.Location);
                            isValid = false;
                        }
                        if (!bounds.Lower.IsConstant)
                        {
                            eh(string.Empty, $"The lower bound of a reward bound must be a constant expression.", Severity.Error, bounds.Lower.Location);
                            isValid = false;
                        }
                    }
                    if (bounds.Upper != null)
                    {
                        if (!bounds.Upper.Type.IsNumeric)
                        {
                            eh(string.Empty, $"Type error: expected numeric type, found \"{bounds.Upper.Type}\".", Severity.Error, bounds.Upper.Location);
                            isValid = false;
                        }
                        if (!bounds.Upper.IsConstant)
                        {
                            eh(string.Empty, $"The upper bound of a reward bound must be a constant expression.", Severity.Error, bounds.Upper.Location);
                            isValid = false;
                        }
                    }
                }

                return childrenAreValid && isValid;
            }

            #endregion

            /// <summary>
            /// Combines the same three fields that Equals compares, so equal bounds hash equally;
            /// location takes part in neither.
            /// </summary>
            public override int GetHashCode()
            {
                return (((700071166 + expression.GetHashCode()) * 31
                       + accumulation.GetHashCode()) * 31
                       + bounds.GetHashCode());
            }

            public override bool Equals(object obj) => Equals(obj as RewardBound);

            public bool Equals(RewardBound other)
            {
                return other != null
                    && expression.Equals(other.expression)
                    && accumulation == other.accumulation
                    && bounds.Equals(other.bounds);
            }
        }
        #endregion

        #region Validity

        /// <summary>
        /// Each existing interval end is yielded, step ends before time ends, followed by each
        /// reward bound's children in array order.
        /// </summary>
        public override IEnumerable<Expression> Children
        {
            get
            {
                if (stepBounds.Lower != null)
                    yield return stepBounds.Lower;
                if (stepBounds.Upper != null)
                    yield return stepBounds.Upper;
                if (timeBounds.Lower != null)
                    yield return timeBounds.Lower;
                if (timeBounds.Upper != null)
                    yield return timeBounds.Upper;
                foreach (var rb in rewardBounds)
                    foreach (var child in rb.Children)
                        yield return child;
            }
        }

        public override bool IsConstant => false;

        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            return ExpressionClasses.ContainsPropertyOperator;
        }

        /// <summary>
        /// Every path formula is boolean-typed, whatever its operands or bounds.
        /// </summary>
        public override ValueSymbolType Type => BooleanType.Instance;

        public override bool IsValid(ComponentErrorHandler eh)
        {
            // The && short-circuits: reward bounds are checked only after the inherited check
            // succeeded. They are called with false because their expressions are already among
            // this operator's Children.
            var childrenAreValid = base.IsValid(eh) && rewardBounds.All(rb => rb.IsValid(eh, false));
            var isValid = true;

            if (childrenAreValid)
            {
                // Step bound ends must be constant and assignable to int. Time bound ends below
                // only need to be constant and of a numeric type.
                if (stepBounds.Lower != null)
                {
                    if (!IntegerType.Instance.IsAssignableFrom(stepBounds.Lower.Type))
                    {
                        eh(string.Empty, $"Type error: expected \"int\", found \"{stepBounds.Lower.Type}\".", Severity.Error, stepBounds.Lower.Location);
                        isValid = false;
                    }
                    if (!stepBounds.Lower.IsConstant)
                    {
                        eh(string.Empty, $"The lower bound of a step bound must be a constant expression.", Severity.Error, stepBounds.Lower.Location);
                        isValid = false;
                    }
                }
                if (stepBounds.Upper != null)
                {
                    if (!IntegerType.Instance.IsAssignableFrom(stepBounds.Upper.Type))
                    {
                        eh(string.Empty, $"Type error: expected \"int\", found \"{stepBounds.Upper.Type}\".", Severity.Error, stepBounds.Upper.Location);
                        isValid = false;
                    }
                    if (!stepBounds.Upper.IsConstant)
                    {
                        eh(string.Empty, $"The upper bound of a step bound must be a constant expression.", Severity.Error, stepBounds.Upper.Location);
                        isValid = false;
                    }
                }
                if (timeBounds.Lower != null)
                {
                    if (!timeBounds.Lower.Type.IsNumeric)
                    {
                        eh(string.Empty, $"Type error: expected numeric type, found \"{timeBounds.Lower.Type}\".", Severity.Error, timeBounds.Lower.Location);
                        isValid = false;
                    }
                    if (!timeBounds.Lower.IsConstant)
                    {
                        eh(string.Empty, $"The lower bound of a time bound must be a constant expression.", Severity.Error, timeBounds.Lower.Location);
                        isValid = false;
                    }
                }
                if (timeBounds.Upper != null)
                {
                    if (!timeBounds.Upper.Type.IsNumeric)
                    {
                        eh(string.Empty, $"Type error: expected numeric type, found \"{timeBounds.Upper.Type}\".", Severity.Error, timeBounds.Upper.Location);
                        isValid = false;
                    }
                    if (!timeBounds.Upper.IsConstant)
                    {
                        eh(string.Empty, $"The upper bound of a time bound must be a constant expression.", Severity.Error, timeBounds.Upper.Location);
                        isValid = false;
                    }
                }
            }

            return childrenAreValid && isValid;
        }

        #endregion

        #region Equality and Hashing

        /// <summary>
        /// Subclasses pass in their seed after folding in their operands. Reward bound hashes are
        /// added rather than folded with 31, so [a, b] and [b, a] both add h(a) + h(b) and the
        /// order of reward bounds does not change the hash.
        /// </summary>
        protected virtual int GetHashCode(int result)
        {
            result = result * 31 + stepBounds.GetHashCode();
            result = result * 31 + timeBounds.GetHashCode();
            foreach (var b in rewardBounds)
                result += b.GetHashCode();
            return result;
        }

        /// <summary>
        /// Only the bounds are compared; the static object.Equals handles the intervals. other is
        /// dereferenced without a check, and the subclass overloads test it for null before calling
        /// here.
        /// </summary>
        protected bool Equals(PathOperator other)
        {
            return Equals(stepBounds, other.stepBounds)
                && Equals(timeBounds, other.timeBounds)
                && rewardBounds.UnsequencedEquals(other.rewardBounds);
        }

        #endregion
    }
}
