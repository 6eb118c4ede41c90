/*
 * Drives one simulation run over a network of components. The abstract base keeps the per-run data
 * (run length, recent states for cycle checks, the done flag) in a replaceable RunState object,
 * and subclasses call its OnStart, delay, OnJump and OnEnd hooks as the run advances. The hooks
 * honour cancellation, update cycle detection where the overload supports it, and pass each event
 * on to the property evaluators that are not yet done; the run counts as done once all of them
 * are. Three overload families cover plain discrete states, states with continuous values, and
 * states paired with a clock zone. A zone-based PTA subclass builds its own start state, and a
 * separate sequentializer releases per-thread batch results in round-robin order, buffering any
 * that arrive early.
 */
using Pelrifen.Expressions;
using Pelrifen.Exploration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Pelrifen.Schedulers;

namespace Pelrifen.Simulation
{
    /// <summary>
    /// T is a value-type discrete state compared through IState&lt;T&gt;.Equals(ref) during cycle
    /// detection. Every hook reads and writes CurrentState, so a subclass must have set it before
    /// any hook runs.
    /// </summary>
    internal abstract class SimulationRun<T> where T : struct, IState<T>
    {
        protected readonly Network<T> network;
        protected readonly PropertyRunEvaluator<T>[] propertyEvaluators;
        /// <summary>
        /// Only its length is used here, to size jumpExpressionValues.
        /// </summary>
        protected readonly int[] jumpExpressions;
        /// <summary>
        /// Allocated in the constructor with one slot per entry of jumpExpressions.
        /// </summary>
        protected readonly double[] jumpExpressionValues;
        /// <summary>
        /// In the zone subclass, a non-null value seeds the Random used to pick a clock order, so
        /// the same id gives the same order; null leaves ClockOrder null.
        /// </summary>
        protected readonly int? schedulerId;
        /// <summary>
        /// Used by RandomlySelectTargets for every probabilistic branch; initial states come from
        /// SamplingRng instead.
        /// </summary>
        protected readonly Random rng;
        /// <summary>
        /// Zero means unlimited. Otherwise a step that begins with currentRunLength &gt;=
        /// maxRunLength throws RunLengthExceededException. For example, with 3, steps starting at
        /// lengths 0, 1 and 2 pass and the fourth throws.
        /// </summary>
        protected readonly int maxRunLength;
        /// <summary>
        /// Zero turns cycle detection off. With 1, only an immediate repeat of the previous state
        /// is caught (jumps only). Above 1, up to maxCycleLength - 1 recent states are kept. For
        /// example, 4 keeps a window of 3.
        /// </summary>
        protected readonly int maxCycleLength;

        /// <summary>
        /// May be null; each trace callback is then skipped.
        /// </summary>
        private readonly IObserver<T> observer;
        private readonly CancellationToken cancel;
        private readonly bool collectDiagnostics;

        /// <summary>
        /// observer may be null, and zero is accepted for both length limits because zero means
        /// "off" for each of them.
        /// </summary>
        public SimulationRun(Network<T> network, PropertyRunEvaluator<T>[] propertyEvaluators, int[] jumpExpressions, int? schedulerId, Random rng, IObserver<T> observer, int maxRunLength, int maxCycleLength, bool collectDiagnostics, CancellationToken cancel)
        {
            if (network == null) throw new ArgumentNullException("network");
            if (propertyEvaluators == null) throw new ArgumentNullException("propertyEvaluators");
            if (jumpExpressions == null) throw new ArgumentNullException("jumpExpressions");
            if (rng == null) throw new ArgumentNullException("rng");
            if (maxRunLength < 0) throw new ArgumentOutOfRangeException("maxRunLength");
            if (maxCycleLength < 0) throw new ArgumentOutOfRangeException("maxCycleLength");
            this.network = network;
            this.propertyEvaluators = propertyEvaluators;
            this.jumpExpressions = jumpExpressions;
            this.jumpExpressionValues = new double[jumpExpressions.Length];
            this.schedulerId = schedulerId;
            this.rng = rng;
            this.observer = observer;
            this.maxRunLength = maxRunLength;
            this.maxCycleLength = maxCycleLength;
            this.collectDiagnostics = collectDiagnostics;

            this.cancel = cancel;
        }

        public abstract String RunType { get; }
        /// <summary>
        /// Called by the base Start to create a fresh run state before anything else touches
        /// CurrentState.
        /// </summary>
        protected abstract RunState<T> ConstructRunState();
        /// <summary>
        /// Passed to the network when the initial state is drawn; it may differ from rng.
        /// </summary>
        protected abstract Random SamplingRng { get; }

        /// <summary>
        /// The setter is expected to call OnCurrentStateChanged, as the zone subclass does, so the
        /// evaluators follow the new state.
        /// </summary>
        public abstract RunState<T> CurrentState { get; set; }
        
        /// <summary>
        /// Binds each property evaluator to its own slot of the run state by index, so swapping
        /// CurrentState (for example to a Clone) switches every evaluator together.
        /// propertyEvaluatorStates needs at least as many entries as propertyEvaluators.
        /// </summary>
        protected void OnCurrentStateChanged(RunState<T> newState)
        {
            for (int i = 0; i < propertyEvaluators.Length; i++)
                propertyEvaluators[i].CurrentState = newState.propertyEvaluatorStates[i];
        }

        /// <summary>
        /// Installs a fresh state, draws the initial state, and reports it. If every evaluator has
        /// already decided at the initial state, the run ends immediately.
        /// </summary>
        public virtual void Start()
        {
            // Assigning through the property runs the setter, which binds the evaluators before
            // OnStart uses them.
            RunState<T> cs = CurrentState = ConstructRunState();
            cs.sp = StatePredicates.Initial;
            this.network.GetInitialState(this.SamplingRng, out cs.State);
            this.OnStart(ref cs.State, cs.sp);

            if (this.CurrentState.IsDone)
                this.OnEnd(ref cs.State, cs.sp);
        }
        public abstract void Run();
        public abstract void Step();

        /// <summary>
        /// Chooses one target index per participating component. An entry of -1 is copied through,
        /// and a lone target gives index 0 without drawing a number. Otherwise it draws x in [0,1)
        /// and walks the probabilities until the running sum reaches x. For example, with 0.2, 0.5,
        /// 0.3 and x = 0.6, the sums are 0.2 and then 0.7, so j = 1. isNonProbabilistic stays true
        /// only if no component had more than one target.
        /// </summary>
        protected int[] RandomlySelectTargets(ref T state, Synchronisation selectedTransition, out bool isNonProbabilistic)
        {
            isNonProbabilistic = true;
            int[] targetIndices = new int[selectedTransition.Length];
            for (int i = 0; i < selectedTransition.Length; i++)
            {
                if (selectedTransition.Transitions[i] == -1)
                {
                    targetIndices[i] = -1;
                    continue;
                }
                var component = this.network.Components[i];
                int tCount = component.GetTargetCount(ref state, selectedTransition.Transitions[i]);
                // No random number is drawn here, so rng advances only on real branching.
                if (tCount == 1)
                {
                    targetIndices[i] = 0;
                    continue;
                }
                isNonProbabilistic = false;
                int j;
                double probSum = 0.0;
                double x = rng.NextDouble();
                for (j = 0; j < tCount; j++)
                {
                    var prob = component.GetProbability(ref state, selectedTransition.Transitions[i], j);
                    probSum += prob;
                    if (probSum >= x)
                        break;
                }
                // Reached when the loop never breaks. That includes a component reporting zero
                // targets, where the loop does not run and j equals tCount at 0.
                if (j == tCount)
                    throw new ExplorationException($"The probabilities for a transition do not sum up to 1 (actual sum: {probSum.ToString(CultureInfo.InvariantCulture)}).");
                targetIndices[i] = j;
            }
            return targetIndices;
        }

        /// <summary>
        /// Resets the run length and the cycle window, then hands the initial state to every
        /// evaluator. None is skipped, because the state is fresh. An empty evaluator array leaves
        /// done true.
        /// </summary>
        protected void OnStart(ref T initialState, StatePredicates statePredicates)
        {
            observer?.OnStart(ref initialState, null);

            RunState<T> cs = this.CurrentState;
            cs.currentRunLength = 0;
            this.cancel.ThrowIfCancellationRequested();
            if (this.maxCycleLength > 1)
                cs.cycleStates.Clear(); // the initial state is not part of the cycle states
            bool done = true;
            // The Initial flag is added even if the caller left it out, so evaluators always see
            // it at the start.
            statePredicates |= StatePredicates.Initial;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                this.propertyEvaluators[i].OnStart(ref initialState, statePredicates);
                if (!this.propertyEvaluators[i].IsDone)
                    done = false;
            }
            this.CurrentState.IsDone = done;
        }
        /// <summary>
        /// Same as the discrete overload, but no cycle window is cleared, because the continuous
        /// hooks do no cycle detection.
        /// </summary>
        protected void OnStart(ref T initialState, double[] initialContinuousState, StatePredicates statePredicates)
        {
            observer?.OnStart(ref initialState, initialContinuousState);

            this.CurrentState.currentRunLength = 0;
            this.cancel.ThrowIfCancellationRequested();
            bool done = true;
            statePredicates |= StatePredicates.Initial;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                this.propertyEvaluators[i].OnStart(ref initialState, initialContinuousState, statePredicates);
                if (!this.propertyEvaluators[i].IsDone)
                    done = false;
            }
            this.CurrentState.IsDone = done;
        }
        /// <summary>
        /// Zone variant. It clears cycleStateZones instead of cycleStates, because zone runs track
        /// state-zone pairs.
        /// </summary>
        protected void OnStart(ref T initialState, ref DifferenceBoundMatrix initialZone, StatePredicates statePredicates)
        {
            if (observer != null)
                throw new NotImplementedException();

            RunState<T> cs = this.CurrentState;
            cs.currentRunLength = 0;
            this.cancel.ThrowIfCancellationRequested();
            if (this.maxCycleLength > 1)
                cs.cycleStateZones.Clear(); // the initial state is not part of the cycle states
            bool done = true;
            statePredicates |= StatePredicates.Initial;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                this.propertyEvaluators[i].OnStart(ref initialState, ref initialZone, statePredicates);
                if (!this.propertyEvaluators[i].IsDone)
                    done = false;
            }
            this.CurrentState.IsDone = done;
        }

        /// <summary>
        /// Checks the run-length limit before the delay but leaves the counter alone; the counter
        /// is increased in OnAfterDelay. Evaluators already done are skipped and keep their result.
        /// </summary>
        protected void OnBeforeDelay(ref T state, StatePredicates statePredicates, double delay, bool isNonProbabilistic)
        {
            RunState<T> cs = this.CurrentState;
            if (maxRunLength != 0 && cs.currentRunLength >= maxRunLength)
                throw new RunLengthExceededException();
            this.cancel.ThrowIfCancellationRequested();

            bool done = true;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                if (!this.propertyEvaluators[i].IsDone)
                {
                    this.propertyEvaluators[i].OnBeforeDelay(ref state, statePredicates, delay);
                    if (!this.propertyEvaluators[i].IsDone)
                        done = false;
                }
            }
            this.CurrentState.IsDone = done;
        }
        /// <summary>
        /// Continuous counterpart of the discrete OnBeforeDelay, with the same limit check and the
        /// same skipping of finished evaluators.
        /// </summary>
        protected void OnBeforeDelay(ref T state, double[] continuousState, StatePredicates statePredicates, double delay, bool isNonProbabilistic)
        {
            RunState<T> cs = this.CurrentState;
            if (maxRunLength != 0 && cs.currentRunLength >= maxRunLength)
                throw new RunLengthExceededException();
            this.cancel.ThrowIfCancellationRequested();

            bool done = true;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                if (!this.propertyEvaluators[i].IsDone)
                {
                    this.propertyEvaluators[i].OnBeforeDelay(ref state, continuousState, statePredicates, delay);
                    if (!this.propertyEvaluators[i].IsDone)
                        done = false;
                }
            }
            this.CurrentState.IsDone = done;
        }

        /// <summary>
        /// Counts the delay as one step. When the step is non-probabilistic and maxCycleLength &gt;
        /// 1, it checks the window for the state, appends it and trims the window to maxCycleLength
        /// - 1. For example, with 3 and earlier states A, B, a new A sets CycleDetected, is
        /// appended, and B becomes the oldest. A probabilistic step clears the window. Markov
        /// automata skip all of this. statePredicates is by ref, so the caller sees the added flag.
        /// </summary>
        protected void OnAfterDelay(ref T state, ref StatePredicates statePredicates, double delay, bool isNonProbabilistic, bool isMarkovAutomaton = false)
        {
            observer?.OnDelay(delay, ref state, null);

            RunState<T> cs = this.CurrentState;
            cs.currentRunLength++;
            this.cancel.ThrowIfCancellationRequested();

            if (!isMarkovAutomaton && this.maxCycleLength > 1)
            {
                if (isNonProbabilistic)
                {
                    if (cs.cycleStates.Count != 0 && cs.cycleStates.Contains(state))
                        statePredicates |= StatePredicates.CycleDetected;
                    cs.cycleStates.AddLast(state);
                    if (cs.cycleStates.Count > this.maxCycleLength - 1)
                        cs.cycleStates.RemoveFirst();
                }
                else
                    cs.cycleStates.Clear();
            }

            bool done = true;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                if (!this.propertyEvaluators[i].IsDone)
                {
                    this.propertyEvaluators[i].OnAfterDelay(ref state, statePredicates);
                    if (!this.propertyEvaluators[i].IsDone)
                        done = false;
                }
            }
            this.CurrentState.IsDone = done;
        }
        /// <summary>
        /// Counts a step and notifies evaluators, but does no cycle detection. skipObserver lets
        /// the caller suppress the trace event for this delay.
        /// </summary>
        protected void OnAfterDelay(ref T state, double[] continuousState, ref StatePredicates statePredicates, double delay, bool isNonProbabilistic, bool isMarkovAutomaton = false, bool skipObserver = false)
        {
            if (observer != null && !skipObserver)
                observer.OnDelay(delay, ref state, continuousState);
            
            this.CurrentState.currentRunLength++;
            this.cancel.ThrowIfCancellationRequested();

            bool done = true;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                if (!this.propertyEvaluators[i].IsDone)
                {
                    this.propertyEvaluators[i].OnAfterDelay(ref state, continuousState, statePredicates);
                    if (!this.propertyEvaluators[i].IsDone)
                        done = false;
                }
            }
            this.CurrentState.IsDone = done;
        }

        /// <summary>
        /// Does not check or change the run length, unlike OnActualZoneDelay. Evaluators are only
        /// told of the zone.
        /// </summary>
        protected void OnPotentialZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
        {
            if (observer != null)
                throw new NotImplementedException();

            this.cancel.ThrowIfCancellationRequested();

            bool done = true;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                if (!this.propertyEvaluators[i].IsDone)
                {
                    this.propertyEvaluators[i].OnPotentialZoneDelay(ref state, ref zone, statePredicates);
                    if (!this.propertyEvaluators[i].IsDone)
                        done = false;
                }
            }
            this.CurrentState.IsDone = done;
        }
        /// <summary>
        /// Checks the limit first and then counts the delay as one step.
        /// </summary>
        protected void OnActualZoneDelay(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
        {
            RunState<T> cs = this.CurrentState;
            if (maxRunLength != 0 && cs.currentRunLength >= maxRunLength)
                throw new RunLengthExceededException();
            if (observer != null)
                throw new NotImplementedException();

            cs.currentRunLength++;
            this.cancel.ThrowIfCancellationRequested();

            bool done = true;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                if (!this.propertyEvaluators[i].IsDone)
                {
                    this.propertyEvaluators[i].OnActualZoneDelay(ref state, ref zone, statePredicates);
                    if (!this.propertyEvaluators[i].IsDone)
                        done = false;
                }
            }
            this.CurrentState.IsDone = done;
        }

        /// <summary>
        /// Checks the limit, reports the jump, then counts it. A non-probabilistic jump goes
        /// through DetectCycle. A probabilistic jump clears the window, so only chains of forced
        /// steps are compared.
        /// </summary>
        protected virtual void OnJump(ref T previousState, Synchronisation transition, ref T newState, ref StatePredicates newStatePredicates, double[] expressionValues, bool isNonProbabilistic)
        {
            RunState<T> cs = this.CurrentState;
            if (maxRunLength != 0 && cs.currentRunLength >= maxRunLength)
                throw new RunLengthExceededException();

            if (observer != null)
            {
                // The shared Delay synchronisation is labelled "𝛿", and an edge whose label entry
                // is null is labelled "τ".
                string label = ReferenceEquals(transition, Synchronisation.Delay) ? "𝛿" : (network.EdgeLabels[transition.Label] ?? "τ");
                observer.OnJump(label, transition.Transitions, ref newState, null);
            }

            cs.currentRunLength++;
            this.cancel.ThrowIfCancellationRequested();

            if (isNonProbabilistic)
            {
                if (this.DetectCycle(ref previousState, ref newState))
                    newStatePredicates |= StatePredicates.CycleDetected;
            }
            else if (maxCycleLength > 1)
                cs.cycleStates.Clear();

            bool done = true;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                if (!this.propertyEvaluators[i].IsDone)
                {
                    this.propertyEvaluators[i].OnJump(ref newState, newStatePredicates, expressionValues);
                    if (!this.propertyEvaluators[i].IsDone)
                        done = false;
                }
            }
            this.CurrentState.IsDone = done;
        }
        /// <summary>
        /// Same as the discrete OnJump but with continuous values and without cycle detection.
        /// </summary>
        protected virtual void OnJump(ref T previousState, double[] previousContinuousState, Synchronisation transition, ref T newState, double[] newContinuousState, ref StatePredicates newStatePredicates, double[] expressionValues, bool isNonProbabilistic)
        {
            RunState<T> cs = this.CurrentState;
            if (maxRunLength != 0 && cs.currentRunLength >= maxRunLength)
                throw new RunLengthExceededException();

            if (observer != null)
            {
                string label = ReferenceEquals(transition, Synchronisation.Delay) ? "𝛿" : (network.EdgeLabels[transition.Label] ?? "τ");
                observer.OnJump(label, transition.Transitions, ref newState, newContinuousState);
            }

            cs.currentRunLength++;
            this.cancel.ThrowIfCancellationRequested();

            bool done = true;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                if (!this.propertyEvaluators[i].IsDone)
                {
                    this.propertyEvaluators[i].OnJump(ref newState, newContinuousState, newStatePredicates, expressionValues);
                    if (!this.propertyEvaluators[i].IsDone)
                        done = false;
                }
            }
            this.CurrentState.IsDone = done;
        }
        /// <summary>
        /// Zone variant. The label arrives ready-made, and cycle detection compares state-zone
        /// pairs.
        /// </summary>
        protected virtual void OnJump(ref T previousState, ref DifferenceBoundMatrix previousZone, string label, ref T newState, ref DifferenceBoundMatrix newZone, ref StatePredicates newStatePredicates, bool isNonProbabilistic)
        {
            RunState<T> cs = this.CurrentState;
            if (maxRunLength != 0 && cs.currentRunLength >= maxRunLength)
                throw new RunLengthExceededException();
            if (observer != null)
                throw new NotImplementedException();

            cs.currentRunLength++;
            this.cancel.ThrowIfCancellationRequested();

            if (isNonProbabilistic)
            {
                if (this.DetectCycle(ref previousState, ref previousZone, ref newState, ref newZone))
                    newStatePredicates |= StatePredicates.CycleDetected;
            }
            else if (this.maxCycleLength > 1)
                cs.cycleStateZones.Clear();

            bool done = true;
            for (int i = 0; i < this.propertyEvaluators.Length; i++)
            {
                if (!this.propertyEvaluators[i].IsDone)
                {
                    this.propertyEvaluators[i].OnJump(ref newState, ref newZone, newStatePredicates);
                    if (!this.propertyEvaluators[i].IsDone)
                        done = false;
                }
            }
            this.CurrentState.IsDone = done;
        }

        /// <summary>
        /// First compares the new state with the previous one, which catches self-loops even when
        /// maxCycleLength is 1. Only if that fails does it search the window and then append
        /// newState, dropping the oldest entry once the window exceeds maxCycleLength - 1. A
        /// detected self-loop is not appended.
        /// </summary>
        private bool DetectCycle(ref T previousState, ref T newState)
        {
            if (this.maxCycleLength == 0)
                return false;
            bool result = previousState.Equals(ref newState);
            if (!result && maxCycleLength > 1)
            {
                RunState<T> cs = this.CurrentState;
                result = cs.cycleStates.Count != 0 && cs.cycleStates.Contains(newState);
                cs.cycleStates.AddLast(newState);
                if (cs.cycleStates.Count > this.maxCycleLength - 1)
                    cs.cycleStates.RemoveFirst();
            }
            return result;
        }
        private bool DetectCycle(ref T previousState, ref DifferenceBoundMatrix previousZone, ref T newState, ref DifferenceBoundMatrix newZone)
        {
            if (this.maxCycleLength == 0)
                return false;
            // A pair repeats when the states are equal and the bitwise result of CompareTo has no
            // Subset bit set. The window search below uses the same test.
            bool result = previousState.Equals(ref newState) && (previousZone.CompareTo(ref newZone) & PartialOrdering.Subset) == 0;
            if (!result && maxCycleLength > 1)
            {
                RunState<T> cs = this.CurrentState;
                foreach (Tuple<T, DifferenceBoundMatrix> s in cs.cycleStateZones)
                    if (s.Item1.Equals(ref newState))
                        if ((s.Item2.CompareTo(ref newZone) & PartialOrdering.Subset) == 0)
                        {
                            result = true;
                            break;
                        }
                // The queue is first-in first-out, so Dequeue drops the oldest pair once the
                // window is over its limit.
                cs.cycleStateZones.Enqueue(Tuple.Create(newState, newZone));
                if (cs.cycleStateZones.Count > this.maxCycleLength - 1)
                    cs.cycleStateZones.Dequeue();
            }
            return result;
        }

        /// <summary>
        /// If the run is already done, the evaluators are not called again. The observer receives
        /// whether all evaluators decided and the end reason. The run is then marked done
        /// regardless, so Run loops stop even if some evaluators stayed undecided.
        /// </summary>
        protected virtual void OnEnd(ref T state, StatePredicates statePredicates)
        {
            bool done = this.CurrentState.IsDone;
            if (!done)
            {
                done = true;
                for (int i = 0; i < this.propertyEvaluators.Length; i++)
                {
                    if (!this.propertyEvaluators[i].IsDone)
                    {
                        this.propertyEvaluators[i].OnEnd(ref state, statePredicates);
                        if (!this.propertyEvaluators[i].IsDone)
                            done = false;
                    }
                }
            }

            observer?.OnEnd(done, StatePredicatesToTraceEnd(statePredicates));

            this.CurrentState.IsDone = true;
        }
        /// <summary>
        /// Continuous counterpart of OnEnd, with the same skip, observer call and unconditional
        /// done flag.
        /// </summary>
        protected virtual void OnEnd(ref T state, double[] continuousState, StatePredicates statePredicates)
        {
            bool done = this.CurrentState.IsDone;
            if (!done)
            {
                done = true;
                for (int i = 0; i < this.propertyEvaluators.Length; i++)
                {
                    if (!this.propertyEvaluators[i].IsDone)
                    {
                        this.propertyEvaluators[i].OnEnd(ref state, continuousState, statePredicates);
                        if (!this.propertyEvaluators[i].IsDone)
                            done = false;
                    }
                }
            }

            observer?.OnEnd(done, StatePredicatesToTraceEnd(statePredicates));

            this.CurrentState.IsDone = true;
        }
        /// <summary>
        /// Zone counterpart of OnEnd; it likewise marks the run done at the end.
        /// </summary>
        protected virtual void OnEnd(ref T state, ref DifferenceBoundMatrix zone, StatePredicates statePredicates)
        {
            bool done = this.CurrentState.IsDone;
            if (!done)
            {
                done = true;
                for (int i = 0; i < this.propertyEvaluators.Length; i++)
                {
                    if (!this.propertyEvaluators[i].IsDone)
                    {
                        this.propertyEvaluators[i].OnEnd(ref state, ref zone, statePredicates);
                        if (!this.propertyEvaluators[i].IsDone)
                            done = false;
                    }
                }
            }

            if (observer != null)
                throw new NotImplementedException();

            this.CurrentState.IsDone = true;
        }

        /// <summary>
        /// Tested in this order, so a set with several flags maps to the first match. Each test
        /// requires every bit of the flag value to be present.
        /// </summary>
        private static TraceEnd StatePredicatesToTraceEnd(StatePredicates sp)
        {
            if ((sp & StatePredicates.CycleDetected) == StatePredicates.CycleDetected) return TraceEnd.CycleDetected;
            if ((sp & StatePredicates.DeadlockAndTimelock) == StatePredicates.DeadlockAndTimelock) return TraceEnd.DeadlockAndTimelock;
            if ((sp & StatePredicates.Deadlock) == StatePredicates.Deadlock) return TraceEnd.Deadlock;
            return TraceEnd.None;
        }

        /// <summary>
        /// Reads through CurrentState, so it reflects whichever state is currently installed.
        /// </summary>
        public bool IsDone { get { return this.CurrentState.IsDone; } }
    }

    internal sealed partial class ZonePTASimulationRun<T> : SimulationRun<T> where T : struct, IState<T>
    {
        private readonly Scheduler scheduler;
        private readonly Resolver resolver;
        /// <summary>
        /// Returned as SamplingRng, so the initial state and zone are drawn from it rather than
        /// from rng.
        /// </summary>
        private readonly Random electricRandom = new ElectricRandom("Sampling from probability distributions is not supported in PTA models (using zones).");
        private readonly StrategyObserver<T> strategyObserver;

        public ZonePTASimulationRun(Network<T> network, PropertyRunEvaluator<T>[] propertyEvaluators, int[] jumpExpressions, int? schedulerId, Scheduler scheduler, Resolver resolver, Random rng, IObserver<T> observer, StrategyObserver<T> strategyObserver, int maxRunLength, int maxCycleLength, bool collectDiagnostics, CancellationToken cancel)
            : base(network, propertyEvaluators, jumpExpressions, schedulerId, rng, observer, maxRunLength, maxCycleLength, collectDiagnostics, cancel)
        {
            this.scheduler = scheduler;
            this.resolver = resolver;
            this.strategyObserver = strategyObserver;
        }

        /// <summary>
        /// The copy constructor copies the zone through CopyTo but assigns ClockOrder by reference,
        /// so clones share that array.
        /// </summary>
        private sealed class ZonePTASimulationRunState : RunState<T>
        {
            public ZonePTASimulationRunState() : base() { }
            public ZonePTASimulationRunState(ZonePTASimulationRunState other) : base(other)
            {
                other.Zone.CopyTo(out Zone);
                ClockOrder = other.ClockOrder;
            }

            public DifferenceBoundMatrix Zone;
            public int[] ClockOrder;

            public override RunState<T> Clone() => new ZonePTASimulationRunState(this);
        }

        /// <summary>
        /// Null until Start installs a state.
        /// </summary>
        private ZonePTASimulationRunState? rs;
        private DifferenceBoundMatrix zp, zj;

        public override string RunType { get { return "PTA (using zones)"; } }
        protected override RunState<T> ConstructRunState() => throw new InvalidOperationException();
        protected override Random SamplingRng { get { return this.electricRandom; } }

        /// <summary>
        /// The cast throws InvalidCastException if another RunState type is assigned. Each
        /// assignment also rebinds the evaluators.
        /// </summary>
        public override RunState<T> CurrentState { get { return this.rs!; } set { this.rs = (ZonePTASimulationRunState)value; OnCurrentStateChanged(this.rs); } }

        /// <summary>
        /// Builds the state directly, with one evaluator state per evaluator from ConstructState,
        /// and installs it before drawing the initial state and zone.
        /// </summary>
        public override void Start()
        {
            var rs = new ZonePTASimulationRunState()
            {
                propertyEvaluatorStates = Array.ConvertAll(propertyEvaluators, pe => pe.ConstructState()),
            };
            this.CurrentState = rs;

            rs.sp = StatePredicates.Initial;
            this.network.GetInitialState(this.SamplingRng, out rs.State);
            this.network.GetInitialZone(this.SamplingRng, out rs.Zone);
            this.OnStart(ref rs.State, ref rs.Zone, rs.sp);

            // The local rs and this.rs are the same object here.
            if (this.rs.IsDone)
                this.OnEnd(ref rs.State, ref rs.Zone, rs.sp);
            else { rs.sp &= ~StatePredicates.Initial; rs.ClockOrder = schedulerId == null ? null : this.rs.Zone.SelectClockOrder(new Random(schedulerId.Value)); }
        }
        /// <summary>
        /// Relies on Step eventually marking the run done or throwing, for example through the
        /// run-length limit.
        /// </summary>
        public override void Run()
        {
            this.Start();

            while (!this.rs!.IsDone)
                this.Step();
        }
    }

    /// <summary>
    /// Puts results from several worker threads back into a fixed round-robin order.
    /// </summary>
    internal sealed class Sequentializer
    {
        private readonly Master master;
        /// <summary>
        /// The thread at the head is the one whose result is due next.
        /// </summary>
        private readonly Queue<int> schedule = new Queue<int>();
        /// <summary>
        /// One FIFO queue per thread for results that arrived out of turn.
        /// </summary>
        private readonly Dictionary<int, Queue<BatchResult>> buffers = new Dictionary<int, Queue<BatchResult>>();

        public Sequentializer(Master master)
        {
            if (master == null) throw new ArgumentNullException("master");
            this.master = master;
        }
        /// <summary>
        /// The order of AddThread calls sets the round-robin order. A duplicate id makes
        /// Dictionary.Add throw before the schedule is touched.
        /// </summary>
        public void AddThread(int thread)
        {
            this.buffers.Add(thread, new Queue<BatchResult>());
            this.schedule.Enqueue(thread);
        }
        public void RemoveThread(int thread)
        {
            throw new InvalidOperationException();
        }
        /// <summary>
        /// Results are handed on in the order of the schedule, a round-robin queue of thread ids.
        /// If the result's thread is at the head, it is released at once, the thread goes back to
        /// the tail, and any buffered results of the threads now at the head are flushed, each such
        /// thread going back to the tail too, until one has nothing waiting. Otherwise the result
        /// is buffered. This is an iterator, so none of it runs, not even the buffering, until the
        /// caller enumerates the returned sequence.
        /// </summary>
        public IEnumerable<Pair<int, BatchResult>> AddResult(int thread, BatchResult result)
        {
            // Peek throws if no thread was added, and an unknown thread id throws when its buffer
            // is looked up. For example, with schedule [1, 2]: a result from 2 is buffered. A
            // result from 1 is then released and the schedule becomes [2, 1]. Thread 2's buffered
            // result follows and the schedule becomes [1, 2], and the loop stops because 1 has
            // nothing buffered.
            if (this.schedule.Peek() == thread)
            {
                this.schedule.Dequeue();
                this.schedule.Enqueue(thread);
                yield return Pair.Create(thread, result);
                // The count cannot be zero here, because the thread was just re-enqueued; the loop
                // ends through the break.
                while (this.schedule.Count != 0)
                {
                    thread = this.schedule.Peek();
                    if (this.buffers[thread].Count == 0)
                        break;
                    this.schedule.Dequeue();
                    this.schedule.Enqueue(thread);
                    yield return Pair.Create(thread, this.buffers[thread].Dequeue());
                }
            }
            else
            {
                this.buffers[thread].Enqueue(result);
            }
        }

        /// <summary>
        /// Diagnostic text giving the schedule length, the head thread and each thread's buffered
        /// count sorted by thread id, for example "Schedule length 2, head 1, buffer lengths [ 1:
        /// 0, 2: 1 ]".
        /// </summary>
        public string Status
        {
            get 
            { 
                return "Sequentializer status: Schedule length " + this.schedule.Count.ToString(CultureInfo.InvariantCulture)
                    + (this.schedule.Count == 0 ? string.Empty : ", head " + this.schedule.Peek().ToString(CultureInfo.InvariantCulture))
                    + ", buffer lengths [ " + this.buffers.OrderBy(kvp => kvp.Key).Select(kvp => kvp.Key.ToString(CultureInfo.InvariantCulture) + ": " + kvp.Value.Count.ToString(CultureInfo.InvariantCulture)).Implode(", ") + " ]"; }
        }
    }
}
