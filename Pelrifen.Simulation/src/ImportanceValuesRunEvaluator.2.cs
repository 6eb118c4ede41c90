/*
 * Wraps another run evaluator, forwards each callback to it unchanged and records importance
 * values along the way. At each start the importance of the initial state is computed and the
 * smallest value over all starts is kept. When the wrapped evaluator reports a finished run whose
 * result is neither NaN nor zero, the importance of the state where it finished is computed and
 * the largest value kept. Both values build up across runs, are never reset and stay null until
 * first recorded.
 */
using System;
using Pelrifen.Exploration;
using Pelrifen.StateSpace;

namespace Pelrifen.Simulation
{
    internal class ImportanceValuesRunEvaluator<T> : PropertyRunEvaluator<T>
        where T : struct, IState<T>
    {
        private readonly PropertyRunEvaluator<T> evaluator;
        /// <summary>
        /// Protected so subclasses that override OnEnd can compute importance themselves.
        /// </summary>
        protected readonly ImportanceFunction<T> iFun;

        /// <summary>
        /// Null until a first value is seen; afterwards the running minimum over all run starts.
        /// </summary>
        private int? initialStateImportance;
        /// <summary>
        /// Null until a finished run with a usable result is seen; afterwards the running maximum
        /// over the states where such runs ended.
        /// </summary>
        private int? targetSetImportance;

        public ImportanceValuesRunEvaluator(Network<T> network, PropertyRunEvaluator<T> evaluator, ImportanceFunction<T> iFun)
            : base(network, false)
        {
            if (evaluator is null)
            {
                throw new ArgumentNullException(nameof(evaluator));
            }

            if (iFun is null)
            {
                throw new ArgumentNullException(nameof(iFun));
            }

            this.evaluator = evaluator;
            this.iFun = iFun;
        }

        public override PropertyRunStatus OnStart(ref T initialState, StatePredicates statePredicates)
        {
            var iValue = iFun.GetImportanceValue(ref initialState);
            // Example: starts with importance 4 and then 2 leave 2.
            initialStateImportance = initialStateImportance.HasValue ? Math.Min(initialStateImportance.Value, iValue) : iValue;
            var result = evaluator.OnStart(ref initialState, statePredicates);
            if (result.IsDone)
            {
                // A run that is already decided at its start is recorded against the initial
                // state.
                OnEnd(ref initialState, result.Result);
            }
            return result;
        }

        public override PropertyRunStatus OnStart(ref T initialState, ref DifferenceBoundMatrix initialZone, StatePredicates statePredicates)
        {
            var iValue = iFun.GetImportanceValue(ref initialState);
            initialStateImportance = initialStateImportance.HasValue ? Math.Min(initialStateImportance.Value, iValue) : iValue;
            var result = evaluator.OnStart(ref initialState, ref initialZone, statePredicates);
            if (result.IsDone)
            {
                OnEnd(ref initialState, result.Result);
            }
            return result;
        }

        public override PropertyRunStatus OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay)
        {
            var result = evaluator.OnBeforeDelay(ref state, statePredicates, delay);
            if (result.IsDone)
            {
                // Each callback that finishes the run records the state it finished in, so the
                // target importance reflects where runs actually end.
                OnEnd(ref state, result.Result);
            }
            return result;
        }

        public override PropertyRunStatus OnAfterDelay(ref T state, StatePredicates statePredicates)
        {
            var result = evaluator.OnAfterDelay(ref state, statePredicates);
            if (result.IsDone)
            {
                OnEnd(ref state, result.Result);
            }
            return result;
        }

        public override PropertyRunStatus OnPotentialZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
        {
            var result = evaluator.OnPotentialZoneDelay(ref state, ref zone, statePredicates);
            if (result.IsDone)
            {
                OnEnd(ref state, result.Result);
            }
            return result;
        }

        public override PropertyRunStatus OnActualZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
        {
            var result = evaluator.OnActualZoneDelay(ref state, ref zone, statePredicates);
            if (result.IsDone)
            {
                OnEnd(ref state, result.Result);
            }
            return result;
        }

        public override PropertyRunStatus OnJump(ref T nextState, StatePredicates nextStatePredicates, double[] expressionValues)
        {
            var result = evaluator.OnJump(ref nextState, nextStatePredicates, expressionValues);
            if (result.IsDone)
            {
                OnEnd(ref nextState, result.Result);
            }
            return result;
        }

        public override PropertyRunStatus OnJump(ref T nextState, ref DifferenceBoundMatrix nextZone, StatePredicates nextStatePredicates)
        {
            var result = evaluator.OnJump(ref nextState, ref nextZone, nextStatePredicates);
            if (result.IsDone)
            {
                OnEnd(ref nextState, result.Result);
            }
            return result;
        }

        /// <summary>
        /// The public OnEnd forwards and then records through the protected overload with the same
        /// name.
        /// </summary>
        public override PropertyRunStatus OnEnd(ref T state, StatePredicates statePredicates)
        {
            var result = evaluator.OnEnd(ref state, statePredicates);
            if (result.IsDone)
            {
                OnEnd(ref state, result.Result);
            }
            return result;
        }

        public override PropertyRunStatus OnEnd(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
        {
            var result = evaluator.OnEnd(ref state, ref zone, statePredicates);
            if (result.IsDone)
            {
                OnEnd(ref state, result.Result);
            }
            return result;
        }

        /// <summary>
        /// NaN (undecided) and zero results are skipped. Example: results 1.0 at states with
        /// importance 3 and then 5 leave 5.
        /// </summary>
        protected virtual void OnEnd(ref T state, double result)
        {
            if (double.IsNaN(result) || result == 0.0)
            {
                return;
            }

            var iValue = iFun.GetImportanceValue(ref state);
            targetSetImportance = targetSetImportance.HasValue ? Math.Max(targetSetImportance.Value, iValue) : iValue;
        }

        public int? InitialStateImportance => initialStateImportance;

        public int? TargetSetImportance => targetSetImportance;
    }
}
