/*
 * Recognises expected-value properties over initial states, optionally compared with a numeric
 * bound, and turns them into compact data for simulation runs. IsCompatible checks the expression
 * shape and returns null for any shape it cannot handle. It gathers the expressions to evaluate on
 * states and on jumps into two indexed tables and records their slots in
 * ExpectedReachabilityPropertyData. That data has a binary form, and CreateRunEvaluator pairs it
 * with caller-supplied reference arrays to build a per-run evaluator. The evaluator adds up reward
 * along a run and stops when the target holds, a step, time or reward instant is hit, or the run
 * terminates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// Exported through MEF as an ISimulationProperty so a composition container can discover it.
    /// </summary>
    [Export(typeof(ISimulationProperty))]
    internal sealed class ExpectedReachabilityProperty : ISimulationProperty
    {
        private static readonly Guid id = new Guid("49587828-6c87-4eb6-a3e8-1afcd8d617b7");

        public Guid Id => id;

        /// <summary>
        /// Returns null unless the property is a filter over initial states whose value is an
        /// expected value, alone or compared with a numeric bound. It also returns null when that
        /// value nests property operators, uses a timed reward expression, has rate-accumulated or
        /// timed reward instants, or has instants that do not reduce to numbers.
        /// </summary>
        public SimulationPropertyInfo IsCompatible(Property property, ComponentErrorHandler ceh)
        {
            var info = new SimulationPropertyInfo()
            {
                Kind = SimulationPropertyKinds.ExpectedValue,
            };

            // The data object is attached now and filled in step by step below; it only reaches
            // callers if every check passes.
            var data = new ExpectedReachabilityPropertyData();
            info.Data = data;

            // Each dictionary maps an expression to its slot in the arrays built at the end; a
            // slot is the dictionary count at insertion time, so slots are dense and follow
            // insertion order.
            var stateExpressions = new Dictionary<Expression, int>();
            var jumpExpressions = new Dictionary<Expression, int>();

            var expression = property.Expression;
            if (!(expression is PropertyFilter filter))
            {
                return null;
            }

            // Only filters over the initial-state predicate are accepted.
            if (!(filter.States is InitialStatePredicate))
            {
                return null;
            }

            expression = filter.Values;
            if (expression is Comparison comparison)
            {
                // A comparison makes the property qualitative with a bound; a bare expected value
                // makes it quantitative.
                info.Kind |= SimulationPropertyKinds.Qualitative;

                if (comparison.Right is ExpectedValue)
                {
                    // Puts the expected value on the left so the check below handles only one
                    // orientation.
                    comparison = comparison.Flip();
                }

                if (!(comparison.Right is NumericValue compBound && comparison.Left is ExpectedValue))
                {
                    return null;
                }

                info.ComparisonBound = compBound.Value;
                info.ComparisonOperator = comparison.Operator;
                expression = comparison.Left;
            }
            else
            {
                info.Kind |= SimulationPropertyKinds.Quantitative;
            }

            if (!(expression is ExpectedValue expVal))
            {
                return null;
            }

            // Any expected value other than MaximumExpectedValue is resolved with Minimum.
            info.NondeterminismResolution = expVal is MaximumExpectedValue ? NondeterminismResolution.Maximum : NondeterminismResolution.Minimum;

            if (expVal.Expression.ContainsPropertyOperator() || expVal.TargetStates != null && expVal.TargetStates.ContainsPropertyOperator())
            {
                return null;
            }

            // -1 marks "no target predicate"; the run evaluator then never evaluates a target.
            if (expVal.TargetStates == null)
            {
                data.ReachExpressionIndex = -1;
            }
            else
            {
                // The target is the first state expression, so its slot is always 0 when present.
                stateExpressions.Add(expVal.TargetStates, 0);
                data.ReachExpression = expVal.TargetStates;
                data.ReachExpressionIndex = 0;
            }

            // Jump reward is collected only when the Jumps flag is set; the table is still empty
            // here, so the slot is 0.
            if ((expVal.Accumulation & RewardAccumulations.Jumps) != RewardAccumulations.Jumps)
            {
                data.JumpRewardIndex = -1;
            }
            else
            {
                data.JumpRewardIndex = jumpExpressions.Count;
                jumpExpressions.Add(expVal.Expression, jumpExpressions.Count);
            }

            if ((expVal.Accumulation & RewardAccumulations.Rate) != RewardAccumulations.Rate)
            {
                data.RateRewardIndex = -1;
            }
            else
            {
                // The rate reward follows the target in the state table: slot 1 with a target,
                // slot 0 without.
                data.RateRewardIndex = stateExpressions.Count;
                stateExpressions.Add(expVal.Expression, stateExpressions.Count);
            }

            // if any part of the condition uses a clock or a zone predicate it is time-dependent
            info.TimeBounds = data.ReachExpression is null ? Array.Empty<Expression>() : data.ReachExpression.ToCNFClauses(ExpressionClasses.TimedCondition).Where(clause => (clause.ExpressionClass & ExpressionClasses.TimedCondition) != 0).ToArray();
            // True only when at least one CNF clause of the target is timed; with no target
            // TimeBounds is empty and this stays false.
            data.HasTimedExpression = info.TimeBounds.Length > 0;

            if ((expVal.Expression.ExpressionClass & ExpressionClasses.TimedCondition) != 0 || expVal.RewardInstants.Any(ri => (ri.Expression.ExpressionClass & ExpressionClasses.TimedCondition) != 0 || (ri.Accumulation & RewardAccumulations.Rate) == RewardAccumulations.Rate))
            {
                return null;
            }

            // long.MaxValue stands for "no step bound", so the step counter does not meet it in a
            // normal run.
            if (expVal.StepInstant is null)
            {
                data.StepInstant = long.MaxValue;
            }
            else
            {
                // The step instant must reduce to an integer constant, or the property is
                // rejected.
                if (!(expVal.StepInstant.Optimize() is NumericValue stepInstant && stepInstant.Value.IsInteger))
                {
                    return null;
                }

                data.StepInstant = stepInstant.Value.Numerator;
            }

            if (expVal.TimeInstant is null)
            {
                // Positive infinity stands for "no time bound"; the evaluator ignores it when
                // limiting delays.
                data.TimeInstant = double.PositiveInfinity;
            }
            else
            {
                if (!(expVal.TimeInstant.Optimize() is NumericValue timeInstant))
                {
                    return null;
                }

                data.TimeInstant = (double)timeInstant.Value;
            }

            // Each reward instant becomes (jump slot, state slot, threshold), with -1 for an
            // unused slot. Expressions already in a table reuse their slot: if the main reward r
            // holds jump slot 0, an instant on r also gets Item1 = 0.
            data.RewardInstants = Array.ConvertAll(expVal.RewardInstants, ri =>
            {
                var aIdx = -1;
                if ((ri.Accumulation & RewardAccumulations.Jumps) == RewardAccumulations.Jumps)
                {
                    if (!jumpExpressions.ContainsKey(ri.Expression))
                    {
                        jumpExpressions.Add(ri.Expression, jumpExpressions.Count);
                    }

                    aIdx = jumpExpressions[ri.Expression];
                }

                var sIdx = -1;
                if ((ri.Accumulation & RewardAccumulations.Rate) == RewardAccumulations.Rate)
                {
                    if (!stateExpressions.ContainsKey(ri.Expression))
                    {
                        stateExpressions.Add(ri.Expression, stateExpressions.Count);
                    }

                    sIdx = stateExpressions[ri.Expression];
                }

                double instant;
                if (ri.Instant is null)
                {
                    // A missing instant becomes an infinite threshold.
                    instant = double.PositiveInfinity;
                }
                else
                {
                    if (!(ri.Instant.Optimize() is NumericValue i))
                    {
                        // Returning null here leaves a null entry in RewardInstants; the property
                        // is then rejected after the conversion.
                        return null;
                    }

                    instant = (double)i.Value;
                }

                return Tuple.Create(aIdx, sIdx, instant);
            });

            // Any instant whose bound did not reduce to a number rejects the whole property.
            if (data.RewardInstants.Contains(null))
            {
                return null;
            }

            // Inverts each dictionary into an array indexed by slot, so the slots stored in data
            // address these arrays.
            info.StateExpressions = new Expression[stateExpressions.Count];
            foreach (var kvp in stateExpressions)
            {
                info.StateExpressions[kvp.Value] = kvp.Key;
            }

            info.JumpExpressions = new Expression[jumpExpressions.Count];
            foreach (var kvp in jumpExpressions)
            {
                info.JumpExpressions[kvp.Value] = kvp.Key;
            }

            return info;
        }

        /// <summary>
        /// The data must be the ExpectedReachabilityPropertyData produced by IsCompatible or
        /// DeserializeData, or the cast throws.
        /// </summary>
        public void SerializeData(BinaryWriter writer, object data) => ((ExpectedReachabilityPropertyData)data).Serialize(writer);

        public object DeserializeData(BinaryReader reader)
        {
            var data = new ExpectedReachabilityPropertyData();
            data.Deserialize(reader);
            return data;
        }

        public void SerializeSettings(BinaryWriter writer, object settings)
        { /* no settings */ }

        /// <summary>
        /// No settings exist, so null is returned and CreateRunEvaluator ignores the settings
        /// argument.
        /// </summary>
        public object DeserializeSettings(BinaryReader reader) => null;

        /// <summary>
        /// ReachExpression is not part of the binary form, so for data from DeserializeData this
        /// returns null.
        /// </summary>
        public Expression GetTargetSetExpression(object data) => ((ExpectedReachabilityPropertyData)data).ReachExpression;

        public PropertyRunEvaluator<T> CreateRunEvaluator<T>(Network<T> network, object settingsObj, int[] stateExpressionRefs, int[] jumpExpressionRefs, object data)
            where T : struct, IState<T> => new ExpectedReachabilityRunEvaluator<T>(network, stateExpressionRefs, jumpExpressionRefs, (ExpectedReachabilityPropertyData)data);

        /// <summary>
        /// Per-property data shared by the handler and its run evaluators; every index field holds
        /// a table slot or -1 for "absent".
        /// </summary>
        private class ExpectedReachabilityPropertyData : IBinarySerializable
        {
            /// <summary>
            /// Set when the target has a timed clause; it widens the termination condition in the
            /// evaluator.
            /// </summary>
            public bool HasTimedExpression;

            /// <summary>
            /// State-table slot of the reward expression when rate reward accumulates over delays,
            /// else -1.
            /// </summary>
            public int RateRewardIndex;

            /// <summary>
            /// Jump-table slot of the reward expression when reward accumulates on jumps, else -1.
            /// </summary>
            public int JumpRewardIndex;

            public int ReachExpressionIndex;

            public long StepInstant;

            public double TimeInstant;

            /// <summary>
            /// Item1 is the jump slot, Item2 the state slot and Item3 the threshold at which the
            /// run stops.
            /// </summary>
            public Tuple<int, int, double>[] RewardInstants;

            public Expression ReachExpression;

            /// <summary>
            /// The field order must match Deserialize exactly; ReachExpression is not written.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(HasTimedExpression);
                writer.Write(RateRewardIndex);
                writer.Write(JumpRewardIndex);
                writer.Write(ReachExpressionIndex);
                writer.Write(StepInstant);
                writer.Write(TimeInstant);

                writer.Write(RewardInstants.Length);
                foreach (var riInfo in RewardInstants)
                {
                    writer.Write(riInfo.Item1);
                    writer.Write(riInfo.Item2);
                    writer.Write(riInfo.Item3);
                }
            }

            public void Deserialize(BinaryReader reader)
            {
                HasTimedExpression = reader.ReadBoolean();
                RateRewardIndex = reader.ReadInt32();
                JumpRewardIndex = reader.ReadInt32();
                ReachExpressionIndex = reader.ReadInt32();
                StepInstant = reader.ReadInt64();
                TimeInstant = reader.ReadDouble();

                // The element count is read first and sizes the array before the triples are read.
                RewardInstants = new Tuple<int, int, double>[reader.ReadInt32()];
                for (var i = 0; i < RewardInstants.Length; i++)
                {
                    RewardInstants[i] = Tuple.Create(reader.ReadInt32(), reader.ReadInt32(), reader.ReadDouble());
                }
            }

            /// <summary>
            /// Reward instants are summed, so their order does not change the hash; this matches
            /// the unordered comparison in Equals. StepInstant is truncated to int, and
            /// ReachExpression is left out.
            /// </summary>
            public override int GetHashCode()
            {
                var hashCode = -525794347 + (HasTimedExpression ? 1 : 0);
                hashCode = hashCode * 31 + RateRewardIndex;
                hashCode = hashCode * 31 + JumpRewardIndex;
                hashCode = hashCode * 31 + ReachExpressionIndex;
                hashCode = hashCode * 31 + (int)StepInstant;
                hashCode = hashCode * 31 + TimeInstant.GetHashCode();

                foreach (var riInfo in RewardInstants)
                {
                    hashCode += riInfo.GetHashCode();
                }

                return hashCode;
            }

            public override bool Equals(object obj) => Equals(obj as ExpectedReachabilityPropertyData);

            /// <summary>
            /// ReachExpression is not compared, which matches its absence from the binary form and
            /// the hash.
            /// </summary>
            public bool Equals(ExpectedReachabilityPropertyData other) =>
                other != null &&
                HasTimedExpression == other.HasTimedExpression &&
                RateRewardIndex == other.RateRewardIndex &&
                JumpRewardIndex == other.JumpRewardIndex &&
                ReachExpressionIndex == other.ReachExpressionIndex &&
                StepInstant == other.StepInstant &&
                TimeInstant == other.TimeInstant &&
                Equality.UnsequencedEquals(RewardInstants, other.RewardInstants);
        }

        private sealed class ExpectedReachabilityRunEvaluator<T> : PropertyRunEvaluator<T>
            where T : struct, IState<T>
        {
            private readonly int[] stateExpressionRefs;
            private readonly int[] jumpExpressionRefs;
            private readonly ExpectedReachabilityPropertyData data;
            /// <summary>
            /// True when the run must track elapsed time or rate rewards itself, so delays can end
            /// the run.
            /// </summary>
            private readonly bool isSelfTimed;
            /// <summary>
            /// Flags that must all be present in a state for the run to count as terminated without
            /// reaching the target.
            /// </summary>
            private readonly StatePredicates terminationStatePredicate;
            /// <summary>
            /// Per-run state, reset in OnStart so one evaluator can serve many runs.
            /// </summary>
            private long stepCounter;
            private double globalTime;
            private double rewardValue;
            /// <summary>
            /// Accumulated value per reward instant, in the same order as data.RewardInstants.
            /// </summary>
            private readonly double[] rewardValues;

            public ExpectedReachabilityRunEvaluator(Network<T> network, int[] stateExpressionRefs, int[] jumpExpressionRefs, ExpectedReachabilityPropertyData data)
                : base(network, false)
            {
                this.stateExpressionRefs = stateExpressionRefs;
                this.jumpExpressionRefs = jumpExpressionRefs;
                this.data = data;

                // Self-timed when rate reward is collected, a finite time instant is set, or any
                // reward instant uses a state slot.
                isSelfTimed = data.RateRewardIndex != -1 ||
                    !double.IsPositiveInfinity(data.TimeInstant) ||
                    data.RewardInstants.Any(rit => rit.Item2 != -1);

                // With timing involved, a state counts as terminated only when both Terminal and
                // Final are set; otherwise Terminal alone suffices.
                terminationStatePredicate = data.HasTimedExpression || isSelfTimed
                    ? StatePredicates.TerminalState | StatePredicates.FinalState
                    : StatePredicates.TerminalState;

                rewardValues = new double[data.RewardInstants.Length];
            }

            /// <summary>
            /// Uses exact equality. With StepInstant 5 it fires after the fifth OnJump; a reward
            /// instant fires only when its running value equals its threshold exactly.
            /// </summary>
            private bool EvaluateInstants()
            {
                if (stepCounter == data.StepInstant || globalTime == data.TimeInstant)
                {
                    return true;
                }

                for (var i = 0; i < rewardValues.Length; i++)
                {
                    if (rewardValues[i] == data.RewardInstants[i].Item3)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Maps the outcome: target or instant reached gives the accumulated reward;
            /// termination or a detected cycle gives positive infinity; otherwise the run continues
            /// with NaN.
            /// </summary>
            private PropertyRunStatus EvaluateStatus(bool statePropertyValue, StatePredicates statePredicates)
            {
                if (statePropertyValue)
                {
                    return new PropertyRunStatus(isDone: true, rewardValue);
                }

                // Requires every flag in terminationStatePredicate, not just one of them.
                if ((statePredicates & terminationStatePredicate) == terminationStatePredicate ||
                    (statePredicates & StatePredicates.CycleDetected) == StatePredicates.CycleDetected)
                {
                    return new PropertyRunStatus(isDone: true, double.PositiveInfinity);
                }

                return new PropertyRunStatus(isDone: false, double.NaN);
            }

            /// <summary>
            /// A run can already finish here, for example when the initial state satisfies the
            /// target or StepInstant is 0.
            /// </summary>
            public override PropertyRunStatus OnStart(ref T initialState, StatePredicates statePredicates)
            {
                stepCounter = 0L;
                globalTime = 0.0;
                rewardValue = 0.0;

                for (var i = 0; i < rewardValues.Length; i++)
                {
                    rewardValues[i] = 0.0;
                }

                return EvaluateStatus(EvaluateInstants() ||
                    data.ReachExpressionIndex != -1 && network.GetBooleanExpressionValue(ref initialState, stateExpressionRefs[data.ReachExpressionIndex]), statePredicates);
            }

            /// <summary>
            /// Zone-based simulation is not supported by this property.
            /// </summary>
            public override PropertyRunStatus OnStart(ref T initialState, ref DifferenceBoundMatrix initialZone, StatePredicates statePredicates)
                => throw new NotSupportedException();

            /// <summary>
            /// Works out how long it takes to reach the time instant or a reward threshold, and
            /// credits rate reward only up to that point. Example: TimeInstant 10, globalTime 7,
            /// delay 5 gives maxDelay 3; since 3 &lt;= 5, rate reward is added for 3 time units and
            /// the run ends.
            /// </summary>
            public override PropertyRunStatus OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay)
            {
                if (isSelfTimed)
                {
                    var maxDelay = double.PositiveInfinity;
                    var instantDelay = data.TimeInstant - globalTime;
                    // A negative remainder means the time instant has already passed, so it does
                    // not limit the delay.
                    if (instantDelay >= 0.0)
                    {
                        maxDelay = Math.Min(maxDelay, instantDelay);
                    }

                    globalTime += delay;

                    for (var i = 0; i < rewardValues.Length; i++)
                    {
                        var rewInstant = data.RewardInstants[i];
                        if (rewInstant.Item2 != -1)
                        {
                            var rewardRate = network.GetRealExpressionValue(ref state, stateExpressionRefs[rewInstant.Item2]);
                            if (rewardRate != 0.0)
                            {
                                // Time to reach the threshold at the current rate: threshold 6,
                                // value 2, rate 2 gives 2. A negative value means the threshold
                                // lies behind and is ignored.
                                var instantDelay2 = (rewInstant.Item3 - rewardValues[i]) / rewardRate;
                                if (instantDelay2 >= 0.0)
                                {
                                    maxDelay = Math.Min(maxDelay, instantDelay2);
                                }

                                // The instant's value grows over the whole delay, even when its
                                // threshold is reached earlier.
                                rewardValues[i] += rewardRate * delay;

                                continue;
                            }
                        }

                        // With no rate slot or a zero rate the value cannot change, so the run
                        // ends at once only if it already sits on the threshold.
                        if (rewardValues[i] == rewInstant.Item3)
                        {
                            maxDelay = 0.0;
                        }
                    }

                    if (data.RateRewardIndex != -1)
                    {
                        var rewardRate = network.GetRealExpressionValue(ref state, stateExpressionRefs[data.RateRewardIndex]);
                        // Rate reward is credited only up to the earliest instant within this
                        // delay.
                        rewardValue += rewardRate * Math.Min(maxDelay, delay);
                    }

                    // Equality also ends the run, so an instant that falls exactly at the end of
                    // the delay is caught here.
                    if (maxDelay <= delay)
                    {
                        return new PropertyRunStatus(isDone: true, rewardValue);
                    }
                }

                return new PropertyRunStatus(isDone: false, double.NaN);
            }

            /// <summary>
            /// Only the target is checked after a delay; instants reached during the delay were
            /// handled in OnBeforeDelay.
            /// </summary>
            public override PropertyRunStatus OnAfterDelay(ref T state, StatePredicates statePredicates)
            {
                return EvaluateStatus(
                    data.ReachExpressionIndex != -1 && network.GetBooleanExpressionValue(ref state, stateExpressionRefs[data.ReachExpressionIndex]), statePredicates);
            }

            public override PropertyRunStatus OnPotentialZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
                => throw new NotSupportedException();

            public override PropertyRunStatus OnActualZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
                => throw new NotSupportedException();

            /// <summary>
            /// Counts the step and adds each jump reward, read from expressionValues through
            /// jumpExpressionRefs, before checking instants and the target on the new state.
            /// </summary>
            public override PropertyRunStatus OnJump(ref T nextState, StatePredicates nextStatePredicates, double[] expressionValues)
            {
                stepCounter++;

                for (var i = 0; i < rewardValues.Length; i++)
                {
                    var rewInstant = data.RewardInstants[i];
                    if (rewInstant.Item1 != -1)
                    {
                        rewardValues[i] += expressionValues[jumpExpressionRefs[rewInstant.Item1]];
                    }
                }

                if (data.JumpRewardIndex != -1)
                {
                    rewardValue += expressionValues[jumpExpressionRefs[data.JumpRewardIndex]];
                }

                return EvaluateStatus(
                    EvaluateInstants() ||
                    data.ReachExpressionIndex != -1 && network.GetBooleanExpressionValue(ref nextState, stateExpressionRefs[data.ReachExpressionIndex]), nextStatePredicates);
            }

            public override PropertyRunStatus OnJump(ref T nextState, ref DifferenceBoundMatrix nextZone, StatePredicates nextStatePredicates)
                => throw new NotSupportedException();

            /// <summary>
            /// The final state can still satisfy an instant or the target; otherwise the terminated
            /// state yields infinity or the run stays undecided.
            /// </summary>
            public override PropertyRunStatus OnEnd(ref T state, StatePredicates statePredicates)
            {
                // Uses the target slot only when a target predicate is present.
                return EvaluateStatus(EvaluateInstants() ||
                    data.ReachExpressionIndex != -1 && network.GetBooleanExpressionValue(ref state, stateExpressionRefs[data.ReachExpressionIndex]), statePredicates);
            }

            public override PropertyRunStatus OnEnd(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
                => throw new NotSupportedException();
        }
    }
}
