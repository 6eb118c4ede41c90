/*
 * Recognises expected-reward properties that filter a minimum or maximum expected value over the
 * initial states, with or without a comparison against a numeric bound, and evaluates them on
 * simulated runs. IsCompatible checks the expression shape, registers the state and jump
 * expressions the simulator must evaluate, and packs their indices into an
 * ExpectedReachabilityPropertyData object. That object passes through SerializeData and
 * DeserializeData and is then handed to CreateRunEvaluator. The run evaluator receives the start,
 * delay, jump and end callbacks of one run. It accumulates step count, time and rewards until the
 * target holds, a step, time or reward bound is met exactly, or the run deadlocks. The overloads
 * taking continuous state or zones throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Pelrifen.Modularity;
using Pelrifen.Exploration;
using Pelrifen.Expressions;

namespace Pelrifen.Simulation
{
    internal sealed class ExpectedReachabilityProperty : ISimulationProperty
    {
        private static readonly Guid id = new Guid("49587828-6c87-4eb6-a3e8-1afcd8d617b7");

        /// <summary>
        /// Per-property configuration built by IsCompatible. The index fields are positions in the
        /// StateExpressions and JumpExpressions arrays it builds, and -1 means that feature is
        /// absent.
        /// </summary>
        private sealed class ExpectedReachabilityPropertyData : IBinarySerializable
        {
            public bool HasTimedExpression;
            public int RateRewardIndex;
            public int JumpRewardIndex;
            public int ReachExpressionIndex;
            public long StepInstant;
            public double TimeInstant;
            /// <summary>
            /// Each tuple is (jump expression index, state expression index, bound), where the
            /// bound is the accumulated reward at which the run stops, or +infinity when the
            /// instant has no bound.
            /// </summary>
            public Tuple<int, int, double>[] RewardInstants;
            public Expression ReachExpression;

            /// <summary>
            /// Fields are written in a fixed order that Deserialize reads back identically, with
            /// the reward instants prefixed by their count; changing one side requires the same
            /// change on the other.
            /// </summary>
            public void Serialize(BinaryWriter writer)
            {
                writer.Write(this.HasTimedExpression);
                writer.Write(this.RateRewardIndex);
                writer.Write(this.JumpRewardIndex);
                writer.Write(this.ReachExpressionIndex);
                writer.Write(this.StepInstant);
                writer.Write(this.TimeInstant);

                writer.Write(this.RewardInstants.Length);
                foreach (Tuple<int, int, double> tuple in this.RewardInstants)
                {
                    writer.Write(tuple.Item1);
                    writer.Write(tuple.Item2);
                    writer.Write(tuple.Item3);
                }
            }

            public void Deserialize(BinaryReader reader)
            {
                this.HasTimedExpression = reader.ReadBoolean();
                this.RateRewardIndex = reader.ReadInt32();
                this.JumpRewardIndex = reader.ReadInt32();
                this.ReachExpressionIndex = reader.ReadInt32();
                this.StepInstant = reader.ReadInt64();
                this.TimeInstant = reader.ReadDouble();

                // The count written by Serialize sizes the array before the triples are read.
                this.RewardInstants = new Tuple<int, int, double>[reader.ReadInt32()];
                for (int i = 0; i < this.RewardInstants.Length; i++)
                {
                    // C# evaluates arguments left to right, so the reads match the Item1, Item2,
                    // Item3 write order.
                    this.RewardInstants[i] = Tuple.Create(reader.ReadInt32(), reader.ReadInt32(), reader.ReadDouble());
                }
            }

            /// <summary>
            /// Scalar fields are combined positionally with multiplier 31. Reward instant hashes
            /// are simply summed so the result does not depend on their order, which matches the
            /// unordered comparison in Equals.
            /// </summary>
            public override int GetHashCode()
            {
                int code = -525794347 + (this.HasTimedExpression ? 1 : 0);
                code = code * 31 + this.RateRewardIndex;
                code = code * 31 + this.JumpRewardIndex;
                code = code * 31 + this.ReachExpressionIndex;
                // Only the low 32 bits of the step bound enter the hash; equal objects still hash
                // equally.
                code = code * 31 + (int)this.StepInstant;
                code = code * 31 + this.TimeInstant.GetHashCode();
                foreach (Tuple<int, int, double> tuple in this.RewardInstants)
                {
                    code = code + tuple.GetHashCode();
                }
                return code;
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as ExpectedReachabilityPropertyData);
            }

            public bool Equals(ExpectedReachabilityPropertyData other)
            {
                // Reward instants compare as an unordered collection, while every other compared
                // field must match exactly.
                return other != null &&
                    this.HasTimedExpression == other.HasTimedExpression &&
                    this.RateRewardIndex == other.RateRewardIndex &&
                    this.JumpRewardIndex == other.JumpRewardIndex &&
                    this.ReachExpressionIndex == other.ReachExpressionIndex &&
                    this.StepInstant == other.StepInstant &&
                    this.TimeInstant == other.TimeInstant &&
                    Equality.UnsequencedEquals(this.RewardInstants, other.RewardInstants);
            }
        }

        public Guid Id => id;

        /// <summary>
        /// Returns null whenever the property has a shape this class cannot simulate; otherwise it
        /// returns a filled SimulationPropertyInfo whose Data is an
        /// ExpectedReachabilityPropertyData. stateExpressions and jumpExpressions map each distinct
        /// expression to its index, and the arrays built from them at the end must line up with the
        /// indices stored in data.
        /// </summary>
        public SimulationPropertyInfo IsCompatible(Property property, ComponentErrorHandler ceh)
        {
            SimulationPropertyInfo propertyInfo = new SimulationPropertyInfo
            {
                Kind = SimulationPropertyKinds.ExpectedValue
            };

            ExpectedReachabilityPropertyData data = new ExpectedReachabilityPropertyData();
            propertyInfo.Data = data;
            Dictionary<Expression, int> stateExpressions = new Dictionary<Expression, int>();
            Dictionary<Expression, int> jumpExpressions = new Dictionary<Expression, int>();

            Expression propertyExpression = property.Expression;
            PropertyFilter pf = propertyExpression as PropertyFilter;
            // Only properties filtered over the initial states are accepted, and the filter's
            // value part is what gets analysed next.
            if (pf == null) return null;
            if (!(pf.States is InitialStatePredicate)) return null;
            propertyExpression = pf.Values;

            Comparison cmp = propertyExpression as Comparison;
            if (cmp != null)
            {
                // A comparison makes the result qualitative, with ComparisonBound and
                // ComparisonOperator carrying the bound; a bare expected value is quantitative.
                propertyInfo.Kind |= SimulationPropertyKinds.Qualitative;
                // Flipping moves the expected value to the left, so the check below only has to
                // accept a numeric bound on the right and an expected value on the left.
                if (cmp.Right is ExpectedValue) cmp = cmp.Flip();
                NumericValue bound = cmp.Right as NumericValue;
                if (bound == null || !(cmp.Left is ExpectedValue)) return null;
                propertyInfo.ComparisonBound = bound.Value;
                propertyInfo.ComparisonOperator = cmp.Operator;
                propertyExpression = cmp.Left;
            }
            else
            {
                propertyInfo.Kind |= SimulationPropertyKinds.Quantitative;
            }

            ExpectedValue expectedValue = propertyExpression as ExpectedValue;
            if (expectedValue == null) return null;

            // Any expected value that is not the maximum variant is resolved by minimum.
            propertyInfo.NondeterminismResolution = expectedValue is MaximumExpectedValue ? 
                NondeterminismResolution.Maximum : NondeterminismResolution.Minimum;

            // Nested property operators inside the reward or the target cannot be evaluated state
            // by state along a run.
            if (expectedValue.Expression.ContainsPropertyOperator() ||
                (expectedValue.TargetStates != null && expectedValue.TargetStates.ContainsPropertyOperator())) return null;

            if (expectedValue.TargetStates == null)
            {
                data.ReachExpressionIndex = -1;
            }
            else
            {
                // When present, the target always takes state index 0, so ReachExpressionIndex is
                // either 0 or -1.
                stateExpressions.Add(expectedValue.TargetStates, 0);

                data.ReachExpression = expectedValue.TargetStates;
                data.ReachExpressionIndex = 0;
            }

            // Step accumulation adds the reward expression at each jump, so it is registered as a
            // jump expression; with the dictionary still empty, its index is 0.
            if ((expectedValue.Accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps)
            {
                data.JumpRewardIndex = jumpExpressions.Count;
                jumpExpressions.Add(expectedValue.Expression, jumpExpressions.Count);
            }
            else
            {
                data.JumpRewardIndex = -1;
            }

            // Time accumulation integrates the expression over delays, so it is registered as a
            // state expression after the target. With a target present RateRewardIndex becomes 1,
            // and without one it becomes 0.
            if ((expectedValue.Accumulation & RewardAccumulations.Time) == RewardAccumulations.Time)
            {
                data.RateRewardIndex = stateExpressions.Count;
                stateExpressions.Add(expectedValue.Expression, stateExpressions.Count);
            }
            else
            {
                data.RateRewardIndex = -1;
            }

            // TimeBounds are the CNF clauses of the target that mention a clock variable; an
            // absent target gives an empty array.
            propertyInfo.TimeBounds = data.ReachExpression == null ? Array.Empty<Expression>() : data.ReachExpression.ToCNFClauses(ExpressionClasses.ContainsClockVariable)
                .Where(clause => (clause.ExpressionClass & ExpressionClasses.ContainsClockVariable) != 0)
                .ToArray();

            // A clock-dependent target makes the run evaluator also stop on timelocks.
            data.HasTimedExpression = propertyInfo.TimeBounds.Length > 0;

            // Reward expressions that depend on clocks are rejected, as are reward instants that
            // accumulate over time.
            if ((expectedValue.Expression.ExpressionClass & ExpressionClasses.ContainsClockVariable) != 0 ||
                expectedValue.RewardInstants.Any(ri =>(ri.Expression.ExpressionClass & ExpressionClasses.ContainsClockVariable) != 0 ||
                    (ri.Accumulation & RewardAccumulations.Time) == RewardAccumulations.Time))
            {
                return null;
            }
            
            if (expectedValue.StepInstant == null)
            {
                // long.MaxValue stands for no step bound, because EvaluateInstants compares the
                // step counter for exact equality.
                data.StepInstant = long.MaxValue;
            }
            else if (expectedValue.StepInstant.Optimize() is NumericValue step && step.Value.IsInteger)
            {
                // The step bound must reduce to an integer NumericValue, and its numerator is the
                // step count; a bound of 10 stops the run on the 10th jump.
                data.StepInstant = step.Value.Numerator;
                // A step bound needs a scheduler aware of the step count; the time and reward
                // bounds below set their own flags.
                propertyInfo.Kind |= SimulationPropertyKinds.NeedsStepAwareScheduler;
            }
            else
            {
                return null;
            }

            if (expectedValue.TimeInstant == null)
            {
                // Positive infinity means no time bound.
                data.TimeInstant = Double.PositiveInfinity;
            }
            else if (expectedValue.TimeInstant.Optimize() is NumericValue time)
            {
                // Unlike the step bound, a non-integer time is accepted and converted to double.
                data.TimeInstant = (double)time.Value;
                propertyInfo.Kind |= SimulationPropertyKinds.NeedsTimeAwareScheduler;
            }
            else
            {
                return null;
            }

            // Each reward instant becomes a (jump index, state index, bound) triple. Expressions
            // already in a dictionary reuse their index, so a reward shared by the accumulation
            // and an instant is evaluated once. Returning null marks an instant whose bound does
            // not reduce to a number.
            data.RewardInstants = Array.ConvertAll(expectedValue.RewardInstants, ri =>
            {
                int rateRewardIndex = -1;
                if ((ri.Accumulation & RewardAccumulations.Time) == RewardAccumulations.Time)
                {
                    if (!stateExpressions.ContainsKey(ri.Expression))
                    {
                        stateExpressions.Add(ri.Expression, stateExpressions.Count);
                    }
                    rateRewardIndex = stateExpressions[ri.Expression];
                    propertyInfo.Kind |= SimulationPropertyKinds.NeedsRateRewardAwareScheduler;
                }
                int jumpRewardIndex = -1;
                if ((ri.Accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps)
                {
                    if (!jumpExpressions.ContainsKey(ri.Expression))
                    {
                        jumpExpressions.Add(ri.Expression, jumpExpressions.Count);
                    }
                    jumpRewardIndex = jumpExpressions[ri.Expression];
                    propertyInfo.Kind |= SimulationPropertyKinds.NeedsJumpRewardAwareScheduler;
                }
                double value;
                if (ri.Instant == null)
                {
                    value = Double.PositiveInfinity;
                }
                else if (ri.Instant.Optimize() is NumericValue num)
                {
                    value = (double)num.Value;
                }
                else
                {
                    return null;
                }
                return Tuple.Create(jumpRewardIndex, rateRewardIndex, value);
            });
            // A single non-numeric reward bound makes the whole property unsupported.
            if (data.RewardInstants.Any(rit => rit == null)) return null;

            // Inverts the dictionaries so each expression sits at the index stored in data.
            // CreateRunEvaluator later receives stateExpressionRefs and jumpExpressionRefs indexed
            // by these same positions.
            propertyInfo.StateExpressions = new Expression[stateExpressions.Count];
            foreach (KeyValuePair<Expression, int> entry in stateExpressions)
            {
                propertyInfo.StateExpressions[entry.Value] = entry.Key;
            }

            propertyInfo.JumpExpressions = new Expression[jumpExpressions.Count];
            foreach (KeyValuePair<Expression, int> entry in jumpExpressions)
            {
                propertyInfo.JumpExpressions[entry.Value] = entry.Key;
            }

            return propertyInfo;
        }

        /// <summary>
        /// data must be an ExpectedReachabilityPropertyData from IsCompatible or DeserializeData;
        /// any other type makes the cast throw InvalidCastException.
        /// </summary>
        public void SerializeData(BinaryWriter writer, object data)
        {
            ((ExpectedReachabilityPropertyData)data).Serialize(writer);
        }

        public object DeserializeData(BinaryReader reader)
        {
            ExpectedReachabilityPropertyData data = new ExpectedReachabilityPropertyData();
            data.Deserialize(reader);
            return data;
        }

        /// <summary>
        /// This property has no settings, so nothing is written and DeserializeSettings returns
        /// null.
        /// </summary>
        public void SerializeSettings(BinaryWriter writer, object settings)
        {
        }

        public object DeserializeSettings(BinaryReader reader)
        {
            return null;
        }

        /// <summary>
        /// Returns the target expression, or null when the expected value has no target.
        /// </summary>
        public Expression GetTargetSetExpression(object data)
        {
            return ((ExpectedReachabilityPropertyData)data).ReachExpression;
        }

        public PropertyRunEvaluator<T> CreateRunEvaluator<T>(Network<T> network, object settingsObj, int[] stateExpressionRefs,
            int[] jumpExpressionRefs, object data, Learner<T> learner) where T : struct, IState<T>
        {
            return new ExpectedReachabilityRunEvaluator<T>(network, stateExpressionRefs, jumpExpressionRefs, 
                (ExpectedReachabilityPropertyData)data, learner);
        }

        /// <summary>
        /// Tracks one run in the State object assigned through CurrentState. isSelfTimed marks runs
        /// where a quantity driven by time, such as a rate reward, a time bound or a rate-driven
        /// reward instant, can end the run partway through a delay, which OnBeforeDelay checks.
        /// </summary>
        private sealed class ExpectedReachabilityRunEvaluator<T> : PropertyRunEvaluator<T> where T : struct, IState<T>
        {
            private sealed class State : PropertyRunEvaluatorState
            {
                /// <summary>
                /// RewardValue is the reported result. RewardValues keeps one running total per
                /// reward instant, in the order of data.RewardInstants. CurrentRateReward is the
                /// rate reward of the last delay that has not yet been passed to the learner.
                /// </summary>
                public bool IsDone;
                public long StepCounter;
                public double GlobalTime;
                public double RewardValue;
                public double[] RewardValues;
                public double CurrentRateReward;

                public override PropertyRunEvaluatorState Clone()
                {
                    State clone = new State
                    {
                        IsDone = this.IsDone,
                        StepCounter = this.StepCounter,
                        GlobalTime = this.GlobalTime,
                        RewardValue = this.RewardValue,
                        RewardValues = new double[this.RewardValues.Length],
                        CurrentRateReward = this.CurrentRateReward
                    };
                    // The array is copied so the clone and the original do not share reward
                    // totals.
                    Array.Copy(this.RewardValues, clone.RewardValues, this.RewardValues.Length);
                    return clone;
                }
            }

            private readonly int[] stateExpressionRefs;
            private readonly int[] jumpExpressionRefs;
            private readonly ExpectedReachabilityPropertyData data;
            private readonly bool isSelfTimed;
            private readonly StatePredicates terminationStatePredicate;
            /// <summary>
            /// Null until CurrentState is set. Every callback dereferences it, so a state from
            /// ConstructState must be assigned before OnStart.
            /// </summary>
            private State myState;
            
            public ExpectedReachabilityRunEvaluator(Network<T> network, int[] stateExpressionRefs,
                int[] jumpExpressionRefs, ExpectedReachabilityPropertyData data, Learner<T> learner) : base(network, learner)
            {
                this.stateExpressionRefs = stateExpressionRefs;
                this.jumpExpressionRefs = jumpExpressionRefs;
                this.data = data;
                // A time bound of 5.0 alone makes this true, while step rewards with only a step
                // bound leave it false.
                this.isSelfTimed = data.RateRewardIndex != -1 || !double.IsPositiveInfinity(data.TimeInstant) || 
                    data.RewardInstants.Any(rit => rit.Item2 != -1);
                // Timed runs also stop when time cannot advance; otherwise only deadlocks end the
                // run as unreached.
                this.terminationStatePredicate = data.HasTimedExpression || isSelfTimed ? 
                    StatePredicates.DeadlockAndTimelock : StatePredicates.Deadlock;
            }

            public override PropertyRunEvaluatorState ConstructState()
            {
                // RewardValues is sized to the number of reward instants so its indices match
                // data.RewardInstants.
                return new State { RewardValues = new double[this.data.RewardInstants.Length] };
            }

            /// <summary>
            /// True when any bound is met exactly. StepInstant 3 matches after the third jump, but
            /// a reward that jumps from 2.5 to 3.5 past a bound of 3.0 does not match at that jump.
            /// </summary>
            private bool EvaluateInstants()
            {
                if (myState.StepCounter == data.StepInstant) return true;
                if (myState.GlobalTime == data.TimeInstant) return true;
                for (int i = 0; i < myState.RewardValues.Length; i++)
                {
                    if (myState.RewardValues[i] == data.RewardInstants[i].Item3) return true;
                }
                return false;
            }

            /// <summary>
            /// Reaching the target ends the run with the reward accumulated so far. Otherwise, when
            /// all flags of terminationStatePredicate are set or a cycle is detected, the run stops
            /// and reports +infinity. In any other case nothing changes.
            /// </summary>
            private void UpdateStatus(bool statePropertyValue, StatePredicates statePredicates)
            {
                if (statePropertyValue)
                {
                    myState.IsDone = true;
                    learner?.EndEpisode(myState.CurrentRateReward);
                }
                else if ((statePredicates & terminationStatePredicate) == terminationStatePredicate ||
                    (statePredicates & StatePredicates.CycleDetected) == StatePredicates.CycleDetected)
                {
                    myState.IsDone = true;
                    myState.RewardValue = Double.PositiveInfinity;
                    learner?.EndEpisode(Double.PositiveInfinity);
                }
            }

            /// <summary>
            /// Resets every counter of the reused state object, then checks the initial state. A
            /// target that already holds, or a bound already met such as StepInstant 0, ends the
            /// run before any step.
            /// </summary>
            public override void OnStart(ref T initialState, StatePredicates statePredicates)
            {
                myState.IsDone = false;
                myState.StepCounter = 0;
                myState.GlobalTime = 0.0;
                myState.RewardValue = 0.0;
                for (int i = 0; i < myState.RewardValues.Length; i++)
                {
                    myState.RewardValues[i] = 0.0;
                }
                myState.CurrentRateReward = 0.0;

                learner?.StartEpisode(ref initialState);

                UpdateStatus(this.EvaluateInstants() || (data.ReachExpressionIndex != -1 &&
                    network.GetBooleanExpressionValue(ref initialState, stateExpressionRefs[data.ReachExpressionIndex])),
                    statePredicates);
            }

            /// <summary>
            /// Only runs over discrete states are supported.
            /// </summary>
            public override void OnStart(ref T initialState, double[] initialContinuousState, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            public override void OnStart(ref T initialState, ref DifferenceBoundMatrix initialZone, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// For timed runs, computes selfjump, the time into this delay at which the time bound
            /// or a rate-driven reward bound is reached. It clips the rate reward to that point and
            /// ends the run if that point falls within the delay. With TimeInstant 5, GlobalTime 3
            /// and delay 4, timeDiff is 2 and selfjump 2 &lt;= 4 ends the run, so a rate of 1.5
            /// adds 3.0 reward.
            /// </summary>
            public override void OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay)
            {
                if (isSelfTimed)
                {
                    double selfjump = Double.PositiveInfinity;
                    // Computed before GlobalTime advances, so it measures from the start of the
                    // delay; a negative difference means the bound is already passed and is
                    // ignored.
                    double timeDiff = data.TimeInstant - myState.GlobalTime;
                    if (timeDiff >= 0.0)
                    {
                        selfjump = Math.Min(selfjump, timeDiff);
                    }
                    myState.GlobalTime += delay;
                    for (int i = 0; i < myState.RewardValues.Length; i++)
                    {
                        Tuple<int, int, double> rit = data.RewardInstants[i];
                        if (rit.Item2 != -1)
                        {
                            double rate = network.GetRealExpressionValue(ref state, stateExpressionRefs[rit.Item2]);
                            if (rate != 0.0)
                            {
                                // Time until the reward reaches its bound at the current constant
                                // rate; bound 10, value 4 and rate 2 give 3.
                                double jumpDiff = (rit.Item3 - myState.RewardValues[i]) / rate;
                                if (jumpDiff >= 0.0)
                                {
                                    selfjump = Math.Min(selfjump, jumpDiff);
                                }
                                myState.RewardValues[i] += rate * delay;
                                continue;
                            }
                        }
                        // A bound that is already met when no rate applies forces an immediate
                        // stop.
                        if (myState.RewardValues[i] == rit.Item3)
                        {
                            // reward instant already reached. Set jump time to 0.
                            selfjump = 0.0;
                        }
                    }
                    if (data.RateRewardIndex != -1)
                    {
                        double rate = network.GetRealExpressionValue(ref state, stateExpressionRefs[data.RateRewardIndex]);
                        // Reward accrues only up to the stopping point when that point lies inside
                        // the delay.
                        double rewardDiff = rate * Math.Min(selfjump, delay);
                        myState.RewardValue += rewardDiff;
                        // Kept so that OnJump or the end of the episode can pass this delay's
                        // reward to the learner.
                        myState.CurrentRateReward = rewardDiff;
                    }
                    if (selfjump <= delay)
                    {
                        myState.IsDone = true;
                        learner?.EndEpisode(myState.CurrentRateReward);
                    }
                }
            }

            public override void OnBeforeDelay(ref T state, double[] continuousState, StatePredicates statePredicates, double delay)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// After a delay only the target is checked, because bounds reached during the delay
            /// were handled in OnBeforeDelay.
            /// </summary>
            public override void OnAfterDelay(ref T state, StatePredicates statePredicates)
            {
                UpdateStatus(data.ReachExpressionIndex != -1 &&
                    network.GetBooleanExpressionValue(ref state, stateExpressionRefs[data.ReachExpressionIndex]),
                    statePredicates);
            }

            public override void OnAfterDelay(ref T state, double[] continuousState, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            public override void OnPotentialZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            public override void OnActualZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            public override void OnJump(ref T nextState, StatePredicates nextStatePredicates, double[] expressionValues)
            {
                // The step count and step-accumulated reward instants advance before the bounds
                // are checked, so a bound matches on the jump that reaches it.
                this.myState.StepCounter += 1;
                for (int i = 0; i < myState.RewardValues.Length; i++)
                {
                    Tuple<int, int, double> rit = data.RewardInstants[i];
                    if (rit.Item1 != -1)
                    {
                        // jumpExpressionRefs maps the property's jump indices to positions in
                        // expressionValues.
                        myState.RewardValues[i] += expressionValues[jumpExpressionRefs[rit.Item1]];
                    }
                }
                double jumpReward;
                if (data.JumpRewardIndex == -1)
                {
                    jumpReward = 0.0;
                }
                else
                {
                    jumpReward = expressionValues[jumpExpressionRefs[data.JumpRewardIndex]];
                    myState.RewardValue += jumpReward;
                }

                if (learner != null)
                {
                    // The learner's step reward includes the rate reward of the preceding delay;
                    // resetting it keeps that delay from being counted twice.
                    learner.MakeStep(ref nextState, jumpReward + myState.CurrentRateReward);
                    myState.CurrentRateReward = 0.0;
                }

                UpdateStatus(this.EvaluateInstants() || (data.ReachExpressionIndex != -1 &&
                    network.GetBooleanExpressionValue(ref nextState, stateExpressionRefs[data.ReachExpressionIndex])),
                    nextStatePredicates);
            }

            public override void OnJump(ref T nextState, double[] nextContinuousState, StatePredicates nextStatePredicates, double[] expressionValues)
            {
                throw new NotSupportedException();
            }

            public override void OnJump(ref T nextState, ref DifferenceBoundMatrix nextZone, StatePredicates nextStatePredicates)
            {
                throw new NotSupportedException();
            }

            public override void OnEnd(ref T state, StatePredicates statePredicates)
            {
                // At the end, the run counts as reached if a bound matches exactly or the
                // target expression holds.
                UpdateStatus(this.EvaluateInstants() || (data.ReachExpressionIndex != -1 &&
                    network.GetBooleanExpressionValue(ref state, stateExpressionRefs[data.ReachExpressionIndex])), statePredicates);
                // A run that ends without meeting any stop condition still closes the learner's
                // episode, while IsDone stays false.
                if (!myState.IsDone) learner?.EndEpisode(myState.CurrentRateReward);
            }

            public override void OnEnd(ref T state, double[] continuousState, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            public override void OnEnd(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
            {
                throw new NotSupportedException();
            }

            public override bool IsDone => myState.IsDone;

            /// <summary>
            /// +infinity when the run stopped on deadlock, timelock or cycle; otherwise the reward
            /// accumulated so far.
            /// </summary>
            public override double CurrentValue => myState.RewardValue;

            /// <summary>
            /// The setter casts, so only State objects from ConstructState or their clones can be
            /// assigned.
            /// </summary>
            public override PropertyRunEvaluatorState CurrentState
            {
                get
                {
                    return this.myState;
                }

                set
                {
                    this.myState = (State)value;
                }
            }
        }
    }
}
