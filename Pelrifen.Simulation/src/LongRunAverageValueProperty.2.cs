/*
 * Recognises long-run average reward properties and evaluates them along simulated runs.
 * IsCompatible checks the shape of the property and fills a SimulationPropertyInfo with its kind,
 * optional comparison bound, nondeterminism resolution and the single reward expression,
 * registered as a state (rate) and/or jump expression. The positions of that expression are kept
 * in a small serializable data object. CreateRunEvaluator later turns that data and the settings
 * into a per-run evaluator. The evaluator discards a transient phase, then folds batches of time,
 * steps and reward into global sums and stops once successive means differ by at most epsilon.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.Serialization;
using System;
using System.ComponentModel.Composition;
using System.IO;

namespace Pelrifen.Simulation
{
    [Export(typeof(ISimulationProperty))]
    sealed class LongRunAverageValueProperty : ISimulationProperty
    {
        /// <summary>
        /// Fixed identifier returned by Id for every instance.
        /// </summary>
        private static readonly Guid id = new Guid("BC3B0DD4-E1A9-4654-8961-FEC318683530");
        public Guid Id
        {
            get { return id; }
        }

        /// <summary>
        /// Returns null for any property it cannot handle: the expression is not a filter over
        /// initial states, a comparison is not a numeric bound against a steady-state value, the
        /// inner value is not a steady-state value, it nests a property operator, or it uses random
        /// variables or clocks.
        /// </summary>
        public SimulationPropertyInfo? IsCompatible(Expressions.Property property, ComponentErrorHandler ceh)
        {
            var info = new SimulationPropertyInfo()
            {
                Kind = SimulationPropertyKinds.LongRunAverage,
                Settings = new LongRunAverageValuePropertySettings(),
                TimeBounds = Array.Empty<Expressions.Expression>(),
            };
            var data = new LongRunAverageValuePropertyData();
            info.Data = data;

            Expressions.Expression? rateReward = null, jumpReward = null;
            if (property.Expression is not Expressions.PropertyFilter { States: Expressions.InitialStatePredicate } filter)
            {
                return null;
            }
            var value = filter.Values;
            if (value is Expressions.Comparison comparison)
            {
                // The kind always combines LongRunAverage with exactly one of Qualitative or
                // Quantitative, chosen by whether a comparison wraps the value.
                info.Kind |= SimulationPropertyKinds.Qualitative;
                // Sometimes comparisons get formatted with the probability value as the
                // right-hand operand, but for the rest of the code it should always be
                // on the left-hand side..
                if (comparison.Right is Expressions.SteadyStateValue)
                {
                    comparison = comparison.Flip();
                }
                // Only simple numeric bounds are currently supported
                if (comparison.Right is not Expressions.NumericValue numericRight
                    || comparison.Left is not Expressions.SteadyStateValue)
                {
                    return null;
                }
                // The bound and operator are only set on the qualitative path; a quantitative
                // property leaves them at their defaults.
                info.ComparisonBound = numericRight.Value;
                info.ComparisonOperator = comparison.Operator;
                value = comparison.Left;
            }
            else
            {
                info.Kind |= SimulationPropertyKinds.Quantitative;
            }

            if (value is not Expressions.SteadyStateValue lraValue)
            {
                return null;
            }

            // Any steady-state value that is not the maximum variant resolves nondeterminism by
            // minimum.
            info.NondeterminismResolution = lraValue
                is Expressions.MaximumSteadyStateValue
                ? Expressions.NondeterminismResolution.Maximum
                : Expressions.NondeterminismResolution.Minimum;

            if (lraValue.Expression.ContainsPropertyOperator())
            {
                return null;
            }

            // Accumulation is tested as flags, so rate and jump may both be set; the same
            // expression is then registered in both lists, each at index 0. If neither flag is
            // set, both indices are -1 and both expression arrays stay empty.
            if ((lraValue.Accumulation & Expressions.RewardAccumulation.Jump) == Expressions.RewardAccumulation.Jump)
            {
                data.JumpRewardIndex = 0;
                jumpReward = lraValue.Expression;
            }
            else
            {
                data.JumpRewardIndex = -1;
            }
            if ((lraValue.Accumulation & Expressions.RewardAccumulation.Rate) == Expressions.RewardAccumulation.Rate)
            {
                data.RateRewardIndex = 0;
                rateReward = lraValue.Expression;
            }
            else
            {
                data.RateRewardIndex = -1;
            }

            // This check runs after the indices are assigned, but returning null discards info and
            // data together.
            if ((lraValue.Expression.ExpressionClass & (Expressions.ExpressionClasses.RandomVariables | Expressions.ExpressionClasses.Clocks)) != 0)
            {
                return null;
            }

            // Each array holds at most one expression, which is why the indices above can only be
            // 0 or -1.
            info.StateExpressions = rateReward == null ? Array.Empty<Expressions.Expression>() : new Expressions.Expression[] { rateReward };
            info.JumpExpressions = jumpReward == null ? Array.Empty<Expressions.Expression>() : new Expressions.Expression[] { jumpReward };

            return info;
        }

        /// <summary>
        /// Holds the positions of the rate and jump reward within the StateExpressions and
        /// JumpExpressions arrays, with -1 meaning that kind of reward is absent.
        /// </summary>
        sealed class LongRunAverageValuePropertyData : IBinarySerializable
        {
            public int RateRewardIndex { get; set; }
            public int JumpRewardIndex { get; set; }

            public LongRunAverageValuePropertyData() { }

            /// <summary>
            /// Writes rate then jump; Deserialize reads the same two Int32 values in the same
            /// order.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(RateRewardIndex);
                writer.Write(JumpRewardIndex);
            }

            public void Deserialize(BinaryReader reader)
            {
                RateRewardIndex = reader.ReadInt32();
                JumpRewardIndex = reader.ReadInt32();
            }

            public override int GetHashCode()
            {
                // Hash and equality both use only the two indices, so data objects with equal
                // indices compare equal.
                return HashCode.Combine(412910302, RateRewardIndex, JumpRewardIndex);
            }

            public override bool Equals(object? obj) => Equals(obj as LongRunAverageValuePropertyData);

            public bool Equals(LongRunAverageValuePropertyData? other)
            {
                return other != null
                    && RateRewardIndex == other.RateRewardIndex
                    && JumpRewardIndex == other.JumpRewardIndex;
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException if data is not this class's data object.
        /// </summary>
        public void SerializeData(BinaryWriter writer, object data)
        {
            ((LongRunAverageValuePropertyData)data).Serialize(writer);
        }

        public object DeserializeData(BinaryReader reader)
        {
            var data = new LongRunAverageValuePropertyData();
            data.Deserialize(reader);
            return data;
        }

        public void SerializeSettings(BinaryWriter writer, object settings)
        {
            ((LongRunAverageValuePropertySettings)settings).Serialize(writer);
        }

        public object DeserializeSettings(BinaryReader reader)
        {
            return new LongRunAverageValuePropertySettings(reader);
        }

        /// <summary>
        /// This property kind has no target set, so null is returned whatever data is passed.
        /// </summary>
        public Expressions.Expression? GetTargetSetExpression(object data)
        {
            return null;
        }

        sealed class LongRunAverageValueRunEvaluator<T> : PropertyRunEvaluator<T>
            where T : struct, IState<T>
        {
            /// <summary>
            /// Each reference is -1 when that reward is absent; the rate reference is read through
            /// the network, the jump reference indexes the values passed to OnJump.
            /// </summary>
            private readonly int rateRewardExpressionRef;
            private readonly int jumpRewardExpressionRef;

            private readonly int transientPhaseSteps;
            private readonly double transientPhaseTime;
            private readonly int phaseSteps;
            private readonly double phaseTime;
            private readonly double epsilon;
            private readonly bool isRelativeEpsilon;

            /// <summary>
            /// Totals of completed batches only; the phase fields below hold the batch still in
            /// progress.
            /// </summary>
            private long stepCounter;
            private double globalTime;
            private double rewardValue;

            private int phaseStepCounter;
            private double phaseGlobalTime;
            private double phaseRewardValue;
            private bool nonZeroRewardSeen;
            private bool isTransient;

            /// <summary>
            /// Set after an infinite delay, which makes every later evaluation report done.
            /// </summary>
            private bool isInfinity;

            public LongRunAverageValueRunEvaluator(Network<T> network, int[] stateExpressionRefs, int[] jumpExpressionRefs, LongRunAverageValuePropertyData data, LongRunAverageValuePropertySettings settings)
                : base(network, false)
            {
                // Maps the stored index through the caller's arrays; for example RateRewardIndex 0
                // with stateExpressionRefs {7} gives reference 7.
                rateRewardExpressionRef = data.RateRewardIndex == -1 ? -1 : stateExpressionRefs[data.RateRewardIndex];
                jumpRewardExpressionRef = data.JumpRewardIndex == -1 ? -1 : jumpExpressionRefs[data.JumpRewardIndex];

                transientPhaseSteps = settings.TransientPhaseSteps;
                transientPhaseTime = settings.TransientPhaseTime;
                phaseSteps = settings.PhaseSteps;
                phaseTime = settings.PhaseTime;
                epsilon = settings.Epsilon;
                isRelativeEpsilon = settings.IsRelativeEpsilon;
            }

            private PropertyRunStatus EvaluateStatus(StatePredicates statePredicates)
            {
                // After an infinite delay rewardValue holds the rate and globalTime is 1, so the
                // reported value is that rate.
                if (isInfinity)
                {
                    isTransient = false;
                    isDone = true;
                    return new PropertyRunStatus(true, rewardValue);
                }

                // Deadlocks and timelocks abort the run with an exception instead of returning a
                // status.
                if (statePredicates.HasFlag(StatePredicates.DeadlockAndTimelock))
                {
                    throw new TimelockException("Encountered a timelock during long-run average simulation.");
                }
                if (statePredicates.HasFlag(StatePredicates.CycleDetected))
                {
                    throw new InvalidOperationException();
                }
                if (isTransient)
                {
                    // The transient phase ends only when both its time and step thresholds are
                    // reached; its accumulated reward never reaches the global sums. Even the call
                    // that ends it reports not done with NaN.
                    if (phaseGlobalTime >= transientPhaseTime && phaseStepCounter >= transientPhaseSteps)
                    {
                        isTransient = false;
                        phaseStepCounter = 0;
                        phaseGlobalTime = 0;
                        phaseRewardValue = 0;
                        nonZeroRewardSeen = false;
                    }
                    return new PropertyRunStatus(false, double.NaN);
                }
                else
                {
                    // A batch closes only when both thresholds are met and some nonzero reward was
                    // added; otherwise it keeps growing, so a run whose rewards are all zero never
                    // closes one.
                    if (phaseGlobalTime >= phaseTime && phaseStepCounter >= phaseSteps && nonZeroRewardSeen)
                    {
                        // On the first batch globalTime is 0, so oldMean is NaN and the comparison
                        // below is false; with epsilon set, at least two batches are needed.
                        // Example: batch one gives reward 10 over time 5 (mean 2), batch two 2.1
                        // over 1, new mean 12.1/6 ≈ 2.017.
                        var oldMean = rewardValue / globalTime;

                        stepCounter += phaseStepCounter;
                        phaseStepCounter = 0;
                        globalTime += phaseGlobalTime;
                        phaseGlobalTime = 0;
                        rewardValue += phaseRewardValue;
                        phaseRewardValue = 0;

                        nonZeroRewardSeen = false;

                        var newMean = rewardValue / globalTime;

                        bool done;
                        // An epsilon of -1 accepts the mean of the first completed batch.
                        if (epsilon != -1)
                        {
                            // With a relative epsilon the tolerance scales with the previous mean.
                            // Example: oldMean 2.0 and epsilon 0.01 accept a change of at most
                            // 0.02. A negative oldMean is taken by its magnitude, so the tolerance
                            // is never negative.
                            done = Math.Abs(newMean - oldMean) <= epsilon * (isRelativeEpsilon ? Math.Abs(oldMean) : 1);
                        }
                        else
                        {
                            done = true;
                        }
                        // isDone stays set, so later calls without a closed batch fall into the
                        // branch below and report the mean including the open batch.
                        isDone = done;
                        return new PropertyRunStatus(done, newMean);
                    }
                    else if (isDone)
                    {
                        // return the lastly computed (improved) avg. value (if there is a new one)
                        return new PropertyRunStatus(true, (rewardValue + phaseRewardValue) / (globalTime + phaseGlobalTime));
                    }
                    else
                    {
                        // Not done yet and the current batch is still filling.
                        return new PropertyRunStatus(false, double.NaN);
                    }
                }
            }

            public override PropertyRunStatus OnStart(ref T initialState, StatePredicates statePredicates)
            {
                // Resets every counter for a new run and starts in the transient phase; predicates
                // of the initial state are checked at once, so a timelocked start throws.
                isDone = false;

                this.stepCounter = 0;
                this.globalTime = 0;
                this.rewardValue = 0;

                this.phaseStepCounter = 0;
                this.phaseGlobalTime = 0;
                this.phaseRewardValue = 0;
                this.nonZeroRewardSeen = false;

                this.isTransient = true;

                this.isInfinity = false;

                return EvaluateStatus(statePredicates);
            }

            /// <summary>
            /// Zone-based runs are not supported; this evaluator only handles concrete states, as
            /// do the other zone overloads below.
            /// </summary>
            public override PropertyRunStatus OnStart(ref T initialState, ref DifferenceBoundMatrix initialZone, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            public override PropertyRunStatus OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay)
            {
                // An infinite delay means the run stays in this state, so the long-run average is
                // the rate reward here; setting globalTime to 1 and rewardValue to the rate makes
                // rewardValue / globalTime equal that rate.
                if (double.IsPositiveInfinity(delay))
                {
                    this.globalTime = 1;
                    this.phaseGlobalTime = 0;
                    this.rewardValue = rateRewardExpressionRef == -1 ? 0 : network.GetRealExpressionValue(ref state, rateRewardExpressionRef);
                    this.phaseRewardValue = 0;
                    this.isInfinity = true;
                }
                else
                {
                    this.phaseGlobalTime += delay;
                    if (rateRewardExpressionRef != -1)
                    {
                        // The rate is read in the state before the delay and integrated over it; a
                        // rate of 3 and delay 0.5 add 1.5.
                        var addedReward = network.GetRealExpressionValue(ref state, rateRewardExpressionRef) * delay;
                        if (addedReward != 0d)
                        {
                            nonZeroRewardSeen = true;
                        }
                        this.phaseRewardValue += addedReward;
                    }
                }

                return EvaluateStatus(statePredicates);
            }

            public override PropertyRunStatus OnAfterDelay(ref T state, StatePredicates statePredicates)
            {
                return EvaluateStatus(statePredicates);
            }

            public override PropertyRunStatus OnPotentialZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            public override PropertyRunStatus OnActualZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            public override PropertyRunStatus OnJump(ref T nextState, StatePredicates nextStatePredicates, double[] expressionValues)
            {
                // Every jump counts as a step, whether or not a jump reward exists.
                this.phaseStepCounter++;
                if (jumpRewardExpressionRef != -1)
                {
                    var addedReward = expressionValues[jumpRewardExpressionRef];
                    if (addedReward != 0d)
                    {
                        nonZeroRewardSeen = true;
                    }
                    this.phaseRewardValue += addedReward;
                }

                return EvaluateStatus(nextStatePredicates);
            }

            public override PropertyRunStatus OnJump(ref T nextState, ref DifferenceBoundMatrix nextZone, StatePredicates nextStatePredicates)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Ending re-evaluates without closing the open batch; only the isDone branch includes
            /// its partial values.
            /// </summary>
            public override PropertyRunStatus OnEnd(ref T state, StatePredicates statePredicates)
            {
                return EvaluateStatus(statePredicates);
            }

            public override PropertyRunStatus OnEnd(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The casts throw if settings or data belong to another property type.
        /// </summary>
        public PropertyRunEvaluator<T> CreateRunEvaluator<T>(Network<T> network, object settingsObj, int[] stateExpressionRefs, int[] jumpExpressionRefs, object data) where T : struct, IState<T>
        {
            var propertyData = (LongRunAverageValuePropertyData)data;
            var settings = (LongRunAverageValuePropertySettings)settingsObj;

            return new LongRunAverageValueRunEvaluator<T>(network, stateExpressionRefs, jumpExpressionRefs, propertyData, settings);
        }
    }

    /// <summary>
    /// Thrown by the evaluator when a deadlock or timelock is reported during a long-run average
    /// simulation.
    /// </summary>
    sealed class TimelockException : Exception
    {
        public TimelockException(string message) : base(message) { }
    }
}
