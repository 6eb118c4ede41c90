using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelrifen.Exploration;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// The registry of the property types that the simulator handles.
    /// </summary>
    internal static class SimulationProperty
    {
        private static readonly ISimulationProperty[] propertyTypes =
        {
            new ProbabilityProperty(),
            new ExpectedReachabilityProperty(),
            // LongRunAverageValueProperty is left out: nothing sets the transient and evaluation
            // durations that its run evaluator needs, so long-run averages are not supported
            // (LongRunAverageSimulationMethod: not yet implemented).
        };

        /// <summary>
        /// All property types, in the order in which they are tried on a property.
        /// </summary>
        public static IReadOnlyList<ISimulationProperty> PropertyTypes => propertyTypes;

        public static ISimulationProperty GetPropertyType(Guid id)
        {
            foreach (var propertyType in propertyTypes)
                if (propertyType.Id == id)
                    return propertyType;
            throw new ArgumentException("Unknown simulation property type " + id.ToString() + ".", nameof(id));
        }

        /// <summary>
        /// The first property type that can simulate the property, with its analysis of it, or
        /// null when none can.
        /// </summary>
        public static SimulationPropertyInfo? IsCompatible(Property property, ComponentErrorHandler ceh)
        {
            foreach (var propertyType in propertyTypes)
            {
                var info = propertyType.IsCompatible(property, ceh);
                if (info != null)
                {
                    info.Property = property;
                    info.SimulationProperty = propertyType;
                    return info;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Probability of reaching a target (F φ), of reaching it along states that satisfy a
    /// condition (ψ U φ), or of a condition holding throughout (G ψ, as 1 - P(F ¬ψ)); each with
    /// an optional upper step bound and upper time bound. A run is worth 1 if it satisfies the
    /// path formula and 0 otherwise.
    /// </summary>
    internal sealed class ProbabilityProperty : ISimulationProperty
    {
        private static readonly Guid id = new Guid("1d2c0b6e-4f0a-4a53-9f55-63a2f8c40e21");

        private sealed class ProbabilityPropertyData : IBinarySerializable
        {
            /// <summary>State expression 1 is the condition ψ of an until.</summary>
            public bool HasCondition;
            /// <summary>The run value is 1 minus reachability (for G).</summary>
            public bool Negate;
            public long StepBound = long.MaxValue;
            public double TimeBound = double.PositiveInfinity;
            /// <summary>The target φ, state expression 0; not serialized.</summary>
            public Expression? Target;

            public void Serialize(BinaryWriter writer)
            {
                writer.Write(HasCondition);
                writer.Write(Negate);
                writer.Write(StepBound);
                writer.Write(TimeBound);
            }

            public void Deserialize(BinaryReader reader)
            {
                HasCondition = reader.ReadBoolean();
                Negate = reader.ReadBoolean();
                StepBound = reader.ReadInt64();
                TimeBound = reader.ReadDouble();
            }

            public override int GetHashCode() => HashCode.Combine(HasCondition, Negate, StepBound, TimeBound);

            public override bool Equals(object? obj) => obj is ProbabilityPropertyData other && HasCondition == other.HasCondition && Negate == other.Negate && StepBound == other.StepBound && TimeBound == other.TimeBound;
        }

        public Guid Id => id;

        public SimulationPropertyInfo IsCompatible(Property property, ComponentErrorHandler ceh)
        {
            var info = new SimulationPropertyInfo { Kind = SimulationPropertyKinds.Probability, TimeBounds = Array.Empty<Expression>(), JumpExpressions = Array.Empty<Expression>() };
            var data = new ProbabilityPropertyData();
            info.Data = data;

            if (!(property.Expression is PropertyFilter pf && pf.States is InitialStatePredicate))
                return null!;
            Expression expression = pf.Values;
            if (expression is Comparison cmp)
            {
                info.Kind |= SimulationPropertyKinds.Qualitative;
                if (cmp.Right is ProbabilityValue) cmp = cmp.Flip();
                if (!(cmp.Right is NumericValue bound && cmp.Left is ProbabilityValue))
                    return null!;
                info.ComparisonBound = bound.Value;
                info.ComparisonOperator = cmp.Operator;
                expression = cmp.Left;
            }
            else
                info.Kind |= SimulationPropertyKinds.Quantitative;

            if (!(expression is ProbabilityValue probability))
                return null!;
            info.NondeterminismResolution = probability is MaximumProbabilityValue ? NondeterminismResolution.Maximum : NondeterminismResolution.Minimum;

            Expression target, condition = null!;
            PathOperator path;
            switch (probability.Expression)
            {
                case Eventually eventually:
                    path = eventually;
                    target = eventually.Expression;
                    break;
                case Until until:
                    path = until;
                    target = until.Right;
                    condition = until.Left;
                    break;
                case Always always:
                    path = always;
                    target = new BooleanNot(always.Expression);
                    data.Negate = true;
                    break;
                default:
                    return null!;
            }
            if (path.RewardBounds != null && path.RewardBounds.Length != 0)
                return null!;
            if (!TryGetUpperBound(path.StepBounds, out var stepBound, out var stepInclusive) || !TryGetUpperBound(path.TimeBounds, out var timeBound, out var timeInclusive))
                return null!;
            // Conditions are checked in states, so they must not depend on clocks; a target that
            // does is checked where its clock constraints change (the time bounds of the runs).
            if (target.ContainsPropertyOperator() || (condition != null && (condition.ContainsPropertyOperator() || (condition.ExpressionClass & ExpressionClasses.ContainsClockVariable) != 0)))
                return null!;
            info.TimeBounds = target.ToCNFClauses(ExpressionClasses.ContainsClockVariable)
                .Where(clause => (clause.ExpressionClass & ExpressionClasses.ContainsClockVariable) != 0)
                .ToArray();

            if (stepBound != null)
            {
                if (!stepBound.Value.IsInteger)
                    return null!;
                data.StepBound = stepBound.Value.Numerator - (stepInclusive ? 0 : 1);
                info.Kind |= SimulationPropertyKinds.NeedsStepAwareScheduler;
            }
            if (timeBound != null)
            {
                // An open bound is taken as closed: the difference has probability 0 in
                // continuous time.
                data.TimeBound = (double)timeBound.Value;
                info.Kind |= SimulationPropertyKinds.NeedsTimeAwareScheduler;
            }

            data.Target = target;
            data.HasCondition = condition != null;
            info.StateExpressions = condition == null ? new[] { target } : new[] { target, condition };
            return info;
        }

        /// <summary>
        /// Accepts no bounds, or an upper bound with a lower bound that is absent or a constant 0;
        /// upper is null for no upper bound.
        /// </summary>
        private static bool TryGetUpperBound(ExpressionInterval bounds, out Rational? upper, out bool upperInclusive)
        {
            upper = null;
            upperInclusive = true;
            if (bounds.Lower != null && !(bounds.Lower.Optimize() is NumericValue lower && lower.Value == 0 && bounds.IsLowerInclusive))
                return false;
            if (bounds.Upper == null)
                return true;
            if (!(bounds.Upper.Optimize() is NumericValue u))
                return false;
            upper = u.Value;
            upperInclusive = bounds.IsUpperInclusive;
            return true;
        }

        public void SerializeData(BinaryWriter writer, object data) => ((ProbabilityPropertyData)data).Serialize(writer);

        public object DeserializeData(BinaryReader reader)
        {
            var data = new ProbabilityPropertyData();
            data.Deserialize(reader);
            return data;
        }

        public void SerializeSettings(BinaryWriter writer, object settingsObj)
        {
        }

        public object DeserializeSettings(BinaryReader reader) => null!;

        public Expression GetTargetSetExpression(object data) => ((ProbabilityPropertyData)data).Target!;

        public PropertyRunEvaluator<T> CreateRunEvaluator<T>(Network<T> network, object settingsObj, int[] stateExpressionRefs, int[] jumpExpressionRefs, object data, Learner<T> learner) where T : struct, IState<T>
        {
            return new ProbabilityRunEvaluator<T>(network, stateExpressionRefs, (ProbabilityPropertyData)data, learner);
        }

        private sealed class ProbabilityRunEvaluator<T> : PropertyRunEvaluator<T> where T : struct, IState<T>
        {
            private sealed class State : PropertyRunEvaluatorState
            {
                public bool IsDone;
                public bool Reached;
                public long Steps;
                public double Time;

                public override PropertyRunEvaluatorState Clone() => new State { IsDone = IsDone, Reached = Reached, Steps = Steps, Time = Time };
            }

            private readonly int[] stateExpressionRefs;
            private readonly ProbabilityPropertyData data;
            private State myState = null!;

            public ProbabilityRunEvaluator(Network<T> network, int[] stateExpressionRefs, ProbabilityPropertyData data, Learner<T> learner) : base(network, learner)
            {
                this.stateExpressionRefs = stateExpressionRefs;
                this.data = data;
            }

            public override PropertyRunEvaluatorState ConstructState() => new State();

            public override PropertyRunEvaluatorState CurrentState { get => myState; set => myState = (State)value; }

            public override bool IsDone => myState.IsDone;

            public override double CurrentValue => myState.Reached != data.Negate ? 1.0 : 0.0;

            private void Finish(bool reached)
            {
                myState.IsDone = true;
                myState.Reached = reached;
                learner?.EndEpisode(CurrentValue);
            }

            /// <summary>
            /// Decides the run in a state, if it can: the target is reached, the condition fails,
            /// the step or time bound has passed, or the run loops forever.
            /// </summary>
            private void Check(ref T state, StatePredicates statePredicates, double[]? continuousState = null)
            {
                if (myState.Steps > data.StepBound || myState.Time > data.TimeBound)
                    Finish(false);
                else if (Holds(ref state, continuousState, 0))
                    Finish(true);
                else if (data.HasCondition && !Holds(ref state, continuousState, 1))
                    Finish(false);
                else if (myState.Steps == data.StepBound || (statePredicates & StatePredicates.CycleDetected) == StatePredicates.CycleDetected)
                    Finish(false);
            }

            /// <summary>
            /// The value of state expression i; with continuous variables, from the symbolic
            /// value of the expression in the discrete state.
            /// </summary>
            private bool Holds(ref T state, double[]? continuousState, int i)
            {
                return continuousState == null
                    ? network.GetBooleanExpressionValue(ref state, stateExpressionRefs[i])
                    : NonlinearSHASimulationRunHelpers.EvaluateBoolean(network.GetSymbolicExpressionValue(ref state, stateExpressionRefs[i]), continuousState);
            }

            public override void OnStart(ref T initialState, StatePredicates statePredicates) => OnStart(ref initialState, null, statePredicates);

            public override void OnStart(ref T initialState, double[]? initialContinuousState, StatePredicates statePredicates)
            {
                myState.IsDone = false;
                myState.Reached = false;
                myState.Steps = 0;
                myState.Time = 0.0;
                learner?.StartEpisode(ref initialState);
                Check(ref initialState, statePredicates, initialContinuousState);
            }

            public override void OnStart(ref T initialState, ref DifferenceBoundMatrix initialZone, StatePredicates statePredicates)
            {
                if (!double.IsPositiveInfinity(data.TimeBound)) throw new NotSupportedException();
                OnStart(ref initialState, statePredicates);
            }

            public override void OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay)
            {
                // The state does not change during the delay, so the run fails once the delay
                // passes the time bound.
                myState.Time += delay;
                if (myState.Time > data.TimeBound)
                    Finish(false);
            }

            public override void OnBeforeDelay(ref T state, double[] continuousState, StatePredicates statePredicates, double delay) => OnBeforeDelay(ref state, statePredicates, delay);

            public override void OnAfterDelay(ref T state, StatePredicates statePredicates) => Check(ref state, statePredicates);

            public override void OnAfterDelay(ref T state, double[] continuousState, StatePredicates statePredicates) => Check(ref state, statePredicates, continuousState);

            public override void OnPotentialZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates) => Check(ref state, statePredicates);

            public override void OnActualZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates) => Check(ref state, statePredicates);

            public override void OnJump(ref T nextState, StatePredicates nextStatePredicates, double[] expressionValues)
            {
                myState.Steps++;
                learner?.MakeStep(ref nextState, 0.0);
                Check(ref nextState, nextStatePredicates);
            }

            public override void OnJump(ref T nextState, double[] nextContinuousState, StatePredicates nextStatePredicates, double[] expressionValues)
            {
                myState.Steps++;
                learner?.MakeStep(ref nextState, 0.0);
                Check(ref nextState, nextStatePredicates, nextContinuousState);
            }

            public override void OnJump(ref T nextState, ref DifferenceBoundMatrix nextZone, StatePredicates nextStatePredicates)
            {
                myState.Steps++;
                Check(ref nextState, nextStatePredicates);
            }

            public override void OnEnd(ref T state, StatePredicates statePredicates)
            {
                // The run ends without a decision: the target can no longer be reached.
                if (!myState.IsDone)
                    Finish(false);
            }

            public override void OnEnd(ref T state, double[] continuousState, StatePredicates statePredicates) => OnEnd(ref state, statePredicates);

            public override void OnEnd(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates) => OnEnd(ref state, statePredicates);
        }
    }
}
