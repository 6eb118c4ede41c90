/*
 * Represents an expected-value property as a real-typed expression over a numeric reward
 * expression. It also holds an optional reach target, optional step and time instants, and a list
 * of nested reward instants, each pairing a reward expression, accumulation flags and an instant.
 * Deserialize parses the attributes into these parts and passes them to a constructor delegate
 * supplied by the caller, and GetObjectData writes them back, leaving out absent optional parts.
 * IsValid validates children first, then checks the accumulation flags and, only when the children
 * are valid, the type and constancy of each part. Hashing and equality cover every part but the
 * location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Serialization;
using Pelrifen.Modularity;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// A property operator that evaluates the expected value of the given expression (and optionally other expressions).
    /// </summary>
    public abstract class ExpectedValue : Expression
    {
        /// <summary>
        /// Holds one reward instant: a numeric reward expression, a set of accumulation flags and a
        /// constant numeric instant. Apart from the null checks, its rules are enforced by IsValid
        /// and not at construction.
        /// </summary>
        public sealed class RewardInstant : ISerializable, IEquatable<RewardInstant>
        {
            private readonly Expression expression;
            private readonly RewardAccumulations accumulation;
            private readonly Expression instant;
            private readonly ILocation location;

            /// <summary>
            /// Accumulation is not checked here; a value out of range is reported later by IsValid.
            /// </summary>
            public RewardInstant(Expression expression, RewardAccumulations accumulation, Expression instant, ILocation location)
            {
                if (expression == null)
                {
                    throw new ArgumentNullException(nameof(expression));
                }
                if (instant == null)
                {
                    throw new ArgumentNullException(nameof(instant));
                }
                if (location == null)
                {
                    throw new ArgumentNullException(nameof(location));
                }
                this.expression = expression;
                this.accumulation = accumulation;
                this.instant = instant;
                this.location = location;
            }

            public RewardInstant(IDeserializer deserializer, Serialization.Location location)
            {
                // The document part is taken from the deserializer context and paired with the
                // path to build every error location, so messages point into the source document.
                IDocumentPart documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
                SerializationLocation loc = new SerializationLocation(documentPart, location);
                if (!deserializer.HasValue("exp"))
                {
                    throw new ErrorException(Strings.ErrorId, "A reward instant must have an \"exp\" attribute.", loc);
                }
                // HasValue separates a missing attribute from one that fails to decode or decodes
                // to null, and each case throws with its own message; the same pattern repeats for
                // accumulate and instant.
                if (!deserializer.TryGetValue("exp", out expression))
                {
                    throw new ErrorException(Strings.ErrorId, "Error reading the \"exp\" attribute of a reward instant.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
                }
                if (expression == null)
                {
                    throw new ErrorException(Strings.ErrorId, "The \"exp\" attribute of a reward instant must not be null.", new SerializationLocation(documentPart, location.PushOnPath("exp")));
                }

                // Unlike the optional accumulate of the enclosing expected value, here the
                // attribute must be present, non-null and non-empty.
                if (!deserializer.HasValue("accumulate"))
                {
                    throw new ErrorException(Strings.ErrorId, "A reward instant must have an \"accumulate\" attribute.", loc);
                }

                string[] accumulate;
                if (!deserializer.TryGetValue("accumulate", out accumulate))
                {
                    throw new ErrorException(Strings.ErrorId, "Error reading the \"accumulate\" attribute of a reward instant.", new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                }
                if (accumulate == null)
                {
                    throw new ErrorException(Strings.ErrorId, "The \"accumulate\" attribute of a reward instant must not be null.", new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                }
                if (accumulate.Length == 0)
                {
                    throw new ErrorException(Strings.ErrorId, "The \"accumulate\" attribute of a reward instant must not be an empty array.", new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                }

                // Each name sets one flag, so repeats are harmless and order does not matter:
                // ["time", "steps", "time"] gives Steps | Time. An unknown name throws with the
                // path of the attribute followed by its index k.
                accumulation = RewardAccumulations.None;
                for (int k = 0; k < accumulate.Length; k++)
                {
                    if (accumulate[k] == "steps")
                    {
                        accumulation |= RewardAccumulations.Steps;
                    }
                    else if (accumulate[k] == "time")
                    {
                        accumulation |= RewardAccumulations.Time;
                    }
                    else if (accumulate[k] == "exit")
                    {
                        accumulation |= RewardAccumulations.Exit;
                    }
                    else
                    {
                        throw new ErrorException(Strings.ErrorId, String.Format("Invalid element \"{0}\" in the \"accumulate\" attribute of a reward instant.", accumulate[k]), new SerializationLocation(documentPart, location.PushOnPath("accumulate").PushOnPath(k)));
                    }
                }

                if (!deserializer.HasValue("instant"))
                {
                    throw new ErrorException(Strings.ErrorId, "A reward instant must have an \"instant\" attribute.", loc);
                }
                if (!deserializer.TryGetValue("instant", out instant))
                {
                    throw new ErrorException(Strings.ErrorId, "Error reading the \"instant\" attribute of a reward instant.", new SerializationLocation(documentPart, location.PushOnPath("instant")));
                }
                if (instant == null)
                {
                    throw new ErrorException(Strings.ErrorId, "The \"instant\" attribute of a reward instant must not be null.", new SerializationLocation(documentPart, location.PushOnPath("instant")));
                }

                // The stored location is the serialization location built from the document part,
                // not the raw path.
                this.location = loc;
            }

            // implementation of interface "ISerializable"
            public Type SerializationType
            {
                get { return null; }
            }

            // implementation of interface "ISerializable"
            public object GetObjectData(ContextHandler handler)
            {
                // This overload throws, and SerializationType is null, so serialization of a
                // reward instant goes through GetObjectData(ISerializer).
                throw new InvalidOperationException();
            }

            // implementation of interface "ISerializable"
            public void GetObjectData(ISerializer serializer)
            {
                serializer.AddValue("exp", expression);
                // Flags are written in the fixed order steps, time, exit, whatever order they were
                // read in; the capacity of 3 matches the three names.
                List<string> modes = new List<string>(3);
                if ((accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps)
                {
                    modes.Add("steps");
                }
                if ((accumulation & RewardAccumulations.Time) == RewardAccumulations.Time)
                {
                    modes.Add("time");
                }
                if ((accumulation & RewardAccumulations.Exit) == RewardAccumulations.Exit)
                {
                    modes.Add("exit");
                }
                serializer.AddValue("accumulate", modes);
                serializer.AddValue("instant", instant);
            }

            /// <summary>
            /// Yields the reward expression before the instant; ExpectedValue.Children flattens
            /// these into its own child sequence in this order.
            /// </summary>
            public IEnumerable<Expression> Children
            {
                get
                {
                    yield return expression;
                    yield return instant;
                }
            }

            /// <summary>
            /// With checkChildren false, the children are treated as valid and only this instant's
            /// own rules are checked; ExpectedValue.IsValid passes false because these expressions
            /// are also among its own Children.
            /// </summary>
            public bool IsValid(ComponentErrorHandler eh, bool checkChildren = true)
            {
                bool validSubcomponents = !checkChildren || Children.All(child => child.IsValid(eh));
                // The accumulation check runs even when children are invalid; the value must be
                // above zero and no greater than the three flags combined.
                bool ownValid = true;

                // Check accumulate
                if (accumulation <= 0 || accumulation > (RewardAccumulations.Steps | RewardAccumulations.Time | RewardAccumulations.Exit))
                {
                    eh(Strings.ErrorId, "Invalid reward accumulation conditions in reward instant.", Severity.Error, location);
                    ownValid = false;
                }

                // Type and constancy checks run only when the children are valid, so an invalid
                // child reports its own errors and no extra type errors come from here. Every
                // failing check reports separately, so one instant can produce several errors.
                if (validSubcomponents)
                {
                    // Expression
                    if (!expression.Type.IsNumeric)
                    {
                        eh(Strings.ErrorId, String.Format("Type error: expected numeric type, found \"{0}\".", expression.Type), Severity.Error, expression.Location);
                        ownValid = false;
                    }
                    if (expression.ContainsPropertyOperator())
                    {
                        eh(Strings.ErrorId, "The reward expression of a reward instant must not contain property operators.", Severity.Error, expression.Location);
                        ownValid = false;
                    }

                    //Instant
                    if (!instant.Type.IsNumeric)
                    {
                        eh(Strings.ErrorId, String.Format("Type error: expected numeric type, found \"{0}\".", instant.Type), Severity.Error, instant.Location);
                        ownValid = false;
                    }
                    // The instant must be numeric, constant and free of property operators, while
                    // the reward expression above must be numeric and free of property operators
                    // but need not be constant.
                    if (!instant.IsConstant)
                    {
                        eh(Strings.ErrorId, "A reward instant must be a constant expression.", Severity.Error, instant.Location);
                        ownValid = false;
                    }
                    if (instant.ContainsPropertyOperator())
                    {
                        eh(Strings.ErrorId, "A reward instant must not contain property operators.", Severity.Error, instant.Location);
                        ownValid = false;
                    }
                }

                return validSubcomponents && ownValid;
            }

            public override int GetHashCode()
            {
                // Mixes the three parts in a fixed order with multiplier 31, so swapping
                // expression and instant changes the hash; the location is left out, as in Equals.
                return (((336372502 + expression.GetHashCode()) * 31 + accumulation.GetHashCode()) * 31) + instant.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as RewardInstant);
            }

            public bool Equals(RewardInstant other)
            {
                // The location is ignored, so two instants read from different places compare
                // equal when their expression, flags and instant match.
                return other != null &&
                       expression.Equals(other.expression) &&
                       accumulation == other.accumulation &&
                       instant.Equals(other.instant);
            }

            /// <summary>
            /// Gets the expression of this reward instant.
            /// </summary>
            public Expression Expression
            {
                get { return expression; }
            }

            /// <summary>
            /// Gets the accumulation modes of this reward instant.
            /// </summary>
            public RewardAccumulations Accumulation
            {
                get { return accumulation; }
            }

            /// <summary>
            /// Gets the instant of this reward instant.
            /// </summary>
            public Expression Instant
            {
                get { return instant; }
            }

            /// <summary>
            /// Gets the location of this reward instant.
            /// </summary>
            public ILocation Location
            {
                get { return location; }
            }
        }

        /// <summary>
        /// targetStates, stepInstant and timeInstant are null when the part is absent, while
        /// expression and rewardInstants are never null after construction.
        /// </summary>
        private readonly Expression expression;
        private readonly RewardAccumulations accumulation;
        private readonly Expression targetStates;
        private readonly Expression stepInstant;
        private readonly Expression timeInstant;
        private readonly RewardInstant[] rewardInstants;

        /// <summary>
        /// Builds an instance of the concrete subclass from the given parts; it takes the same
        /// arguments as the constructor.
        /// </summary>
        public abstract ExpectedValue Reconstruct(Expression expression, RewardAccumulations accumulation, Expression targetStates, Expression stepInstant, Expression timeInstant, RewardInstant[] rewardInstants, ILocation location);

        /// <summary>
        /// Constructs a new expected value.
        /// </summary>
        /// <param name="expression">The expression whose expected value must be computed.</param>
        /// <param name="accumulation">The accumulation modes.</param>
        /// <param name="targetStates">Optional target states.</param>
        /// <param name="stepInstant">Optional step instant.</param>
        /// <param name="timeInstant">Optional time instant.</param>
        /// <param name="rewardInstants">Optional reward instants (must not be null).</param>
        /// <param name="location">A location object.</param>
        /// <exception cref="System.ArgumentNullException">Any of expression and rewardInstants is null.</exception>
        protected ExpectedValue(Expression expression, RewardAccumulations accumulation, Expression targetStates, Expression stepInstant, Expression timeInstant, RewardInstant[] rewardInstants, ILocation location) : base(location)
        {
            // Only expression and rewardInstants are required; an empty array stands for no reward
            // instants. The array is stored as given, so later changes by the caller show through
            // RewardInstants, hashing and equality.
            if (expression == null)
            {
                throw new ArgumentNullException(nameof(expression));
            }
            if (rewardInstants == null)
            {
                throw new ArgumentNullException(nameof(rewardInstants));
            }

            this.expression = expression;
            this.accumulation = accumulation;
            this.targetStates = targetStates;
            this.stepInstant = stepInstant;
            this.timeInstant = timeInstant;
            this.rewardInstants = rewardInstants;
        }

        public override void GetObjectData(ISerializer serializer)
        {
            // The op value comes from the subclass's JaniOperator, so each concrete kind writes
            // its own operator name.
            serializer.AddValue("op", JaniOperator);
            serializer.AddValue("exp", expression);
            List<string> modes = new List<string>(3);
            if ((accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps)
            {
                modes.Add("steps");
            }
            if ((accumulation & RewardAccumulations.Time) == RewardAccumulations.Time)
            {
                modes.Add("time");
            }
            if ((accumulation & RewardAccumulations.Exit) == RewardAccumulations.Exit)
            {
                modes.Add("exit");
            }
            // accumulate is written only when at least one flag is set; an absent attribute reads
            // back as no accumulation, so a value without flags round-trips.
            if (modes.Count > 0)
            {
                serializer.AddValue("accumulate", modes);
            }
            // Each optional part is written only when present, and reward-instants only when
            // non-empty, which Deserialize turns back into an empty array.
            if (targetStates != null)
            {
                serializer.AddValue("reach", targetStates);
            }
            if (stepInstant != null)
            {
                serializer.AddValue("step-instant", stepInstant);
            }
            if (timeInstant != null)
            {
                serializer.AddValue("time-instant", timeInstant);
            }
            if (rewardInstants.Length > 0)
            {
                serializer.AddValue("reward-instants", rewardInstants);
            }
        }

        /// <summary>
        /// Parses an expected value from its attributes and builds it through the constructor
        /// delegate, which receives the parts in constructor order plus the serialization location.
        /// maxMin only fills the messages. Each failure throws ErrorException with the path of the
        /// failing attribute, or with the whole expression's location when exp is missing.
        /// </summary>
        internal static Expression Deserialize(IDeserializer deserializer, Serialization.Location location, Func<Expression, RewardAccumulations, Expression, Expression, Expression, RewardInstant[], ILocation, Expression> constructor, string maxMin)
        {
            IDocumentPart documentPart = (IDocumentPart)deserializer.GetContextValue("document-part");
            SerializationLocation loc = new SerializationLocation(documentPart, location);

            // accumulate
            RewardAccumulations accumulation = RewardAccumulations.None;
            // A missing accumulate means no accumulation; an empty array gives the same, as the
            // loop does not run. For ["steps", "exit"] the result is Steps | Exit, and an unknown
            // name throws with the attribute path followed by index k.
            if (deserializer.HasValue("accumulate"))
            {
                string[] accumulate;
                if (!deserializer.TryGetValue("accumulate", out accumulate))
                {
                    throw new ErrorException(Strings.ErrorId, String.Format("Error reading the \"accumulate\" attribute of a {0} expected value.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                }
                if (accumulate == null)
                {
                    throw new ErrorException(Strings.ErrorId, String.Format("The \"accumulate\" attribute of a {0} expected value must not be null.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("accumulate")));
                }

                for (int k = 0; k < accumulate.Length; k++)
                {
                    if (accumulate[k] == "steps")
                    {
                        accumulation |= RewardAccumulations.Steps;
                    }
                    else if (accumulate[k] == "time")
                    {
                        accumulation |= RewardAccumulations.Time;
                    }
                    else if (accumulate[k] == "exit")
                    {
                        accumulation |= RewardAccumulations.Exit;
                    }
                    else
                    {
                        throw new ErrorException(Strings.ErrorId, String.Format("Invalid element \"{0}\" in the \"accumulate\" attribute of a {1} expected value.", accumulate[k], maxMin), new SerializationLocation(documentPart, location.PushOnPath("accumulate").PushOnPath(k)));
                    }
                }
            }

            // reach
            Expression targetStates = null;
            // reach is read before the context value below is pushed, so it is parsed under
            // whatever value the caller has set, while the remaining attributes are not.
            if (deserializer.HasValue("reach"))
            {
                if (!deserializer.TryGetValue("reach", out targetStates))
                {
                    throw new ErrorException(Strings.ErrorId, String.Format("Error reading the \"reach\" attribute of a {0} expected value.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("reach")));
                }
                if (targetStates == null)
                {
                    throw new ErrorException(Strings.ErrorId, String.Format("The \"reach\" attribute of a {0} expected value must not be null.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("reach")));
                }
            }

            // exp, step-instant, time-instant and reward-instants are read with
            // is-property-expression set to false; the using statement disposes the handle
            // returned by the push when the block is left, also through the return or an
            // exception.
            using (deserializer.PushContextValue("is-property-expression", false))
            {
                // exp
                if (!deserializer.HasValue("exp"))
                {
                    throw new ErrorException(Strings.ErrorId, String.Format("A {0} expected value must have an \"exp\" attribute.", maxMin), loc);
                }
                Expression expression;
                if (!deserializer.TryGetValue("exp", out expression))
                {
                    throw new ErrorException(Strings.ErrorId, String.Format("Error reading the \"exp\" attribute of a {0} expected value.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("exp")));
                }
                if (expression == null)
                {
                    throw new ErrorException(Strings.ErrorId, String.Format("The \"exp\" attribute of a {0} expected value must not be null.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("exp")));
                }

                // step-instant
                Expression stepInstant = null;
                // A present optional attribute must decode and must not be null; an absent one
                // stays null.
                if (deserializer.HasValue("step-instant"))
                {
                    if (!deserializer.TryGetValue("step-instant", out stepInstant))
                    {
                        throw new ErrorException(Strings.ErrorId, String.Format("Error reading the \"step-instant\" attribute of a {0} expected value.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("step-instant")));
                    }
                    if (stepInstant == null)
                    {
                        throw new ErrorException(Strings.ErrorId, String.Format("The \"step-instant\" attribute of a {0} expected value must not be null.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("step-instant")));
                    }
                }

                // time-instant
                Expression timeInstant = null;
                if (deserializer.HasValue("time-instant"))
                {
                    if (!deserializer.TryGetValue("time-instant", out timeInstant))
                    {
                        throw new ErrorException(Strings.ErrorId, String.Format("Error reading the \"time-instant\" attribute of a {0} expected value.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("time-instant")));
                    }
                    if (timeInstant == null)
                    {
                        throw new ErrorException(Strings.ErrorId, String.Format("The \"time-instant\" attribute of a {0} expected value must not be null.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("time-instant")));
                    }
                }

                // reward-instants
                RewardInstant[] rewardInstants = null;
                if (deserializer.HasValue("reward-instants"))
                {
                    if (!deserializer.TryGetValue("reward-instants", out rewardInstants))
                    {
                        throw new ErrorException(Strings.ErrorId, String.Format("Error reading the \"reward-instants\" attribute of a {0} expected value.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("reward-instants")));
                    }
                    if (rewardInstants == null)
                    {
                        throw new ErrorException(Strings.ErrorId, String.Format("The \"reward-instants\" attribute of a {0} expected value must not be null.", maxMin), new SerializationLocation(documentPart, location.PushOnPath("reward-instants")));
                    }
                }

                // A missing reward-instants becomes an empty array, since the constructor rejects
                // null.
                return constructor(expression, accumulation, targetStates, stepInstant, timeInstant, rewardInstants ?? new RewardInstant[0], loc);
            }
        }

        /// <summary>
        /// Yields expression, then reach, step and time instants when present, then each reward
        /// instant's expression and instant. With a reach and one reward instant the order is
        /// expression, reach, reward expression, instant.
        /// </summary>
        public override IEnumerable<Expression> Children
        {
            get 
            {
                yield return expression;
                if (targetStates != null)
                {
                    yield return targetStates;
                }
                if (stepInstant != null)
                {
                    yield return stepInstant;
                }
                if (timeInstant != null)
                {
                    yield return timeInstant;
                }
                foreach (RewardInstant instant in rewardInstants)
                {
                    foreach (Expression expr in instant.Children)
                    {
                        yield return expr;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false.
        /// </summary>
        public override bool IsConstant
        {
            // Returns false whatever the parts.
            get { return false; }
        }

        protected abstract string JaniOperator { get; }

        ///<inheritdoc cref="Expression.ComputeLocalExpressionClass"/>
        protected override ExpressionClasses ComputeLocalExpressionClass(HashSet<VariableSymbol> excludeVariables, HashSet<UserDefinedFunctionSymbol> functionsSeen)
        {
            // Ignores both sets and reports a property operator for every expected value.
            return ExpressionClasses.ContainsPropertyOperator;
        }

        public override ValueSymbolType Type
        {
            // The result is real whatever the numeric type of the reward expression.
            get { return RealType.Instance; }
        }

        public override bool IsValid(ComponentErrorHandler eh)
        {
            // Children go through the base check, and each reward instant then checks only its own
            // rules.
            bool validSubcomponents = base.IsValid(eh) &&

                rewardInstants.All(rb => rb.IsValid(eh, false));
            // Unlike a reward instant, an expected value accepts an accumulation of zero; only
            // values below zero or above the three flags combined are rejected.
            bool ownValid = true;

            // check accumulation
            if (accumulation < 0 || accumulation > (RewardAccumulations.Steps | RewardAccumulations.Time | RewardAccumulations.Exit))
            {
                eh(Strings.ErrorId, "Invalid reward accumulation conditions in expected value.", Severity.Error, Location);
                ownValid = false;
            }

            // As in RewardInstant.IsValid, type and constancy checks wait for valid children. The
            // reward expression must be numeric and free of property operators, and reach must be
            // assignable to bool.
            if (validSubcomponents)
            {
                //Expression
                if (!expression.Type.IsNumeric)
                {
                    eh(Strings.ErrorId, String.Format("Type error: expected numeric type, found \"{0}\".", expression.Type), Severity.Error, expression.Location);
                    ownValid = false;
                }
                if (expression.ContainsPropertyOperator())
                {
                    eh(Strings.ErrorId, "The reward expression of an expected value must not contain property operators.", Severity.Error, expression.Location);
                    ownValid = false;
                }

                // Target states
                if (targetStates != null && !BooleanType.Instance.IsAssignableFrom(targetStates.Type))
                {
                    eh(Strings.ErrorId, String.Format("Type error: expected \"bool\", found \"{0}\".", targetStates.Type), Severity.Error, targetStates.Location);
                    ownValid = false;
                }

                // Time instants
                if (stepInstant != null)
                {
                    // A step instant must be assignable to int and constant.
                    if (!IntegerType.Instance.IsAssignableFrom(stepInstant.Type))
                    {
                        eh(Strings.ErrorId, String.Format("Type error: expected \"int\", found \"{0}\".", stepInstant.Type), Severity.Error, stepInstant.Location);
                        ownValid = false;
                    }
                    if (!stepInstant.IsConstant)
                    {
                        eh(Strings.ErrorId, "The step instant of an expected value must be a constant expression.", Severity.Error, stepInstant.Location);
                        ownValid = false;
                    }
                }
                if (timeInstant != null)
                {
                    // A time instant only needs a numeric type and must be constant, so a
                    // real-valued time instant is accepted where a step instant would not be.
                    if (!timeInstant.Type.IsNumeric)
                    {
                        eh(Strings.ErrorId, String.Format("Type error: expected numeric type, found \"{0}\".", timeInstant.Type), Severity.Error, timeInstant.Location);
                        ownValid = false;
                    }
                    if (!timeInstant.IsConstant)
                    {
                        eh(Strings.ErrorId, "The time instant of an expected value must be a constant expression.", Severity.Error, timeInstant.Location);
                        ownValid = false;
                    }
                }
            }

            return validSubcomponents && ownValid;
        }

        protected int GetHashCode(int result)
        {
            // Mixes in the seed, accumulation, expression and then each present optional part with
            // multiplier 31; absent parts are skipped, not mixed in as a placeholder. Reward
            // instant hashes are added, so their order in the array does not change the result.
            // With seed s and no optional parts or reward instants the result is (s +
            // h(accumulation)) * 31 + h(expression).
            result += accumulation.GetHashCode();
            result = (result * 31) + expression.GetHashCode();
            if (targetStates != null)
            {
                result = (result * 31) + targetStates.GetHashCode();
            }
            if (stepInstant != null)
            {
                result = (result * 31) + stepInstant.GetHashCode();
            }
            if (timeInstant != null)
            {
                result = (result * 31) + timeInstant.GetHashCode();
            }
            foreach (RewardInstant rewardInstant in rewardInstants)
            {
                result += rewardInstant.GetHashCode();
            }
            return result;
        }

        protected bool Equals(ExpectedValue other)
        {
            // object.Equals treats two absent optional parts as equal and one absent part as
            // different; the location is not compared.
            return accumulation == other.accumulation && expression.Equals(other.expression) && object.Equals(targetStates, other.targetStates) && object.Equals(stepInstant, other.stepInstant) && object.Equals(timeInstant, other.timeInstant) && Equality.UnsequencedEquals(this.rewardInstants, other.rewardInstants);
        }

        /// <summary>
        /// Gets the expression to evaluate.
        /// </summary>
        public Expression Expression
        {
            get { return expression; }
        }

        /// <summary>
        /// Gets the reward accumulation setting.
        /// </summary>
        public RewardAccumulations Accumulation
        {
            get { return accumulation; }
        }

        /// <summary>
        /// Gets the target states.
        /// </summary>
        public Expression TargetStates
        {
            get { return targetStates; }
        }

        /// <summary>
        /// Gets the step instant.
        /// </summary>
        public Expression StepInstant
        {
            get { return stepInstant; }
        }

        /// <summary>
        /// Gets the time instant.
        /// </summary>
        public Expression TimeInstant
        {
            get { return timeInstant; }
        }

        /// <summary>
        /// Gets the reward instants.
        /// </summary>
        public RewardInstant[] RewardInstants
        {
            // Returns the stored array itself, not a copy.
            get { return rewardInstants; }
        }
    }
}
