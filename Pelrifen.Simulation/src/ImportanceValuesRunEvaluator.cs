/*
 * Wraps another property run evaluator and records importance-function values for its runs. It
 * keeps the smallest importance seen at a start state and the largest importance of a state where
 * the wrapped evaluator finished with a nonzero, non-NaN result. Every callback is forwarded
 * unchanged to the wrapped evaluator, and afterwards the wrapper checks whether that evaluator is
 * done and, if so, records the current state. The wrapper's State holds only these values and a
 * done flag, while the wrapped evaluator keeps its own state. CurrentValue is always NaN, so
 * results are read from InitialStateImportance and TargetSetImportance.
 */
using System;
using Pelrifen.Exploration;

namespace Pelrifen.Simulation
{
    internal sealed class ImportanceValuesRunEvaluator<T> : PropertyRunEvaluator<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Both importances stay null until a first value is recorded. OnStart does not clear them,
        /// so runs sharing one State object accumulate the minimum and maximum across all of those
        /// runs.
        /// </summary>
        private sealed class State : PropertyRunEvaluatorState
        {
            public bool IsDone;
            public int? InitialStateImportance;
            public int? TargetSetImportance;

            public override PropertyRunEvaluatorState Clone()
            {
                return new State
                {
                    IsDone = this.IsDone,
                    InitialStateImportance = this.InitialStateImportance,
                    TargetSetImportance = this.TargetSetImportance
                };
            }
        }

        private readonly PropertyRunEvaluator<T> evaluator;
        private readonly ImportanceFunction<T> iFun;
        private State myState;

        /// <summary>
        /// No learner is passed to the base, and both arguments are required.
        /// </summary>
        public ImportanceValuesRunEvaluator(Network<T> network, PropertyRunEvaluator<T> evaluator, ImportanceFunction<T> iFun) : base(network, null)
        {
            if (evaluator == null) throw new ArgumentNullException(nameof(evaluator));
            if (iFun == null) throw new ArgumentNullException(nameof(iFun));

            this.evaluator = evaluator;
            this.iFun = iFun;
        }

        public override PropertyRunEvaluatorState ConstructState()
        {
            return new State();
        }

        public override void OnStart(ref T initialState, StatePredicates statePredicates)
        {
            int importanceValue = iFun.GetImportanceValue(ref initialState);
            // Starts with importance 4 and then 2 leave 2.
            myState.InitialStateImportance = myState.InitialStateImportance == null ?
                importanceValue : Math.Min(myState.InitialStateImportance.Value, importanceValue);

            evaluator.OnStart(ref initialState, statePredicates);
            // If the run is already finished at its first state, the initial state's importance
            // can be recorded as the target-set importance.
            if (evaluator.IsDone) OnEnd(ref initialState, evaluator.CurrentValue);
        }

        public override void OnStart(ref T initialState, double[] initialContinuousState, StatePredicates statePredicates)
        {
            int importanceValue = iFun.GetImportanceValue(ref initialState);
            myState.InitialStateImportance = myState.InitialStateImportance == null ?
                importanceValue : Math.Min(myState.InitialStateImportance.Value, importanceValue);

            evaluator.OnStart(ref initialState, initialContinuousState, statePredicates);
            if (evaluator.IsDone) OnEnd(ref initialState, evaluator.CurrentValue);
        }

        public override void OnStart(ref T initialState, ref DifferenceBoundMatrix initialZone, StatePredicates statePredicates)
        {
            int importanceValue = iFun.GetImportanceValue(ref initialState);
            myState.InitialStateImportance = myState.InitialStateImportance == null ?
                importanceValue : Math.Min(myState.InitialStateImportance.Value, importanceValue);

            evaluator.OnStart(ref initialState, ref initialZone, statePredicates);
            if (evaluator.IsDone) OnEnd(ref initialState, evaluator.CurrentValue);
        }

        /// <summary>
        /// Every callback follows the same pattern: forward it, then record if the wrapped
        /// evaluator has finished. Once done, later callbacks call OnEnd again, but because the
        /// maximum is kept, recording the same state twice changes nothing.
        /// </summary>
        public override void OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay)
        {
            evaluator.OnBeforeDelay(ref state, statePredicates, delay);
            if (evaluator.IsDone) OnEnd(ref state, evaluator.CurrentValue);
        }

        public override void OnBeforeDelay(ref T state, double[] continuousState, StatePredicates statePredicates, double delay)
        {
            evaluator.OnBeforeDelay(ref state, continuousState, statePredicates, delay);
            if (evaluator.IsDone) OnEnd(ref state, evaluator.CurrentValue);
        }

        public override void OnAfterDelay(ref T state, StatePredicates statePredicates)
        {
            evaluator.OnAfterDelay(ref state, statePredicates);
            if (evaluator.IsDone) OnEnd(ref state, evaluator.CurrentValue);
        }

        public override void OnAfterDelay(ref T state, double[] continuousState, StatePredicates statePredicates)
        {
            evaluator.OnAfterDelay(ref state, continuousState, statePredicates);
            if (evaluator.IsDone) OnEnd(ref state, evaluator.CurrentValue);
        }

        public override void OnPotentialZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
        {
            evaluator.OnPotentialZoneDelay(ref state, ref zone, statePredicates);
            if (evaluator.IsDone) OnEnd(ref state, evaluator.CurrentValue);
        }

        public override void OnActualZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
        {
            evaluator.OnActualZoneDelay(ref state, ref zone, statePredicates);
            if (evaluator.IsDone) OnEnd(ref state, evaluator.CurrentValue);
        }

        public override void OnJump(ref T nextState, StatePredicates nextStatePredicates, double[] expressionValues)
        {
            evaluator.OnJump(ref nextState, nextStatePredicates, expressionValues);
            if (evaluator.IsDone) OnEnd(ref nextState, evaluator.CurrentValue);
        }

        public override void OnJump(ref T nextState, double[] nextContinuousState, StatePredicates nextStatePredicates, double[] expressionValues)
        {
            evaluator.OnJump(ref nextState, nextContinuousState, nextStatePredicates, expressionValues);
            if (evaluator.IsDone) OnEnd(ref nextState, evaluator.CurrentValue);
        }

        public override void OnJump(ref T nextState, ref DifferenceBoundMatrix nextZone, StatePredicates nextStatePredicates)
        {
            evaluator.OnJump(ref nextState, ref nextZone, nextStatePredicates);
            if (evaluator.IsDone) OnEnd(ref nextState, evaluator.CurrentValue);
        }

        /// <summary>
        /// The public OnEnd overloads forward the end of the run, and the private overload below,
        /// chosen because its second argument is a double, does the recording.
        /// </summary>
        public override void OnEnd(ref T state, StatePredicates statePredicates)
        {
            evaluator.OnEnd(ref state, statePredicates);
            if (evaluator.IsDone) OnEnd(ref state, evaluator.CurrentValue);
        }

        public override void OnEnd(ref T state, double[] continuousState, StatePredicates statePredicates)
        {
            evaluator.OnEnd(ref state, continuousState, statePredicates);
            if (evaluator.IsDone) OnEnd(ref state, evaluator.CurrentValue);
        }

        public override void OnEnd(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
        {
            evaluator.OnEnd(ref state, ref zone, statePredicates);
            if (evaluator.IsDone) OnEnd(ref state, evaluator.CurrentValue);
        }

        /// <summary>
        /// Marks the wrapper done whenever the wrapped evaluator is, but records importance only
        /// for a nonzero, non-NaN result. A result of 0.0 leaves TargetSetImportance unchanged, and
        /// final states of importance 3 and then 7 leave 7.
        /// </summary>
        private void OnEnd(ref T state, double result)
        {
            myState.IsDone = true;
            if (!Double.IsNaN(result) && result != 0.0)
            {
                int importanceValue = iFun.GetImportanceValue(ref state);
                myState.TargetSetImportance = myState.TargetSetImportance == null ?
                    importanceValue : Math.Max(myState.TargetSetImportance.Value, importanceValue);
            }
        }

        public int? InitialStateImportance => myState.InitialStateImportance;

        public int? TargetSetImportance => myState.TargetSetImportance;

        public override bool IsDone => myState.IsDone;

        /// <summary>
        /// The wrapper produces no numeric estimate of its own.
        /// </summary>
        public override double CurrentValue => Double.NaN;

        /// <summary>
        /// The setter casts to the wrapper's State; the wrapped evaluator's state is not set here.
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
