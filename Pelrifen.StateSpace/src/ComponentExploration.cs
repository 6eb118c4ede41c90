/*
 * Explores each component of a network separately and builds one small state space per component,
 * using global parts that are shared between the components. The public wrapper runs the explorer
 * and times it. It turns exploration, overflow and index errors into a reported error and returns
 * null, and on cancellation it returns null with no report. On success it adds statistics to the
 * analysis data set. Explore alternates two steps until no component has unexpanded states: an
 * inner loop expands each component's pending states, and a pass then combines each global part
 * with the components' existing local states. Finally every component's state space is finalised.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Pelrifen.StateSpace
{
    public static class ComponentExploration
    {
        public static Tuple<SmallStateSet<T>[], SmallStateSpace[]> ExploreComponents<T>(this Network<T> network, int globalProjection, int[] componentProjections, AnalysisDataSet info, bool collectDiagnostics, string statusFormat, OperationState operationState, LocationErrorHandler leh) where T : struct, IState<T>
        {
            var sw = Stopwatch.StartNew();
            Tuple<SmallStateSet<T>[], SmallStateSpace[]> result;
            try
            {
                // Explore marks the operation state completed in its own finally block, so the
                // operation is completed whether this call succeeds or throws.
                result = network.ExploreComponents(globalProjection, componentProjections, statusFormat, operationState);
            }
            catch (ExplorationException ee)
            {
                // The error has no location, so the location argument is an empty string.
                leh.Invoke(String.Empty, ee.Message, Severity.Error);
                return null;
            }
            catch (OverflowException)
            {
                leh.Invoke(String.Empty, "Value out of range (overflow).", Severity.Error);
                return null;
            }
            catch (IndexOutOfRangeException)
            {
                leh.Invoke(String.Empty, "Array index out of range.", Severity.Error);
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns null without reporting anything, so callers cannot tell it
                // apart from a reported failure by the return value alone.
                return null;
            }
            // The stopwatch is stopped only on the success path, so the recorded time covers a
            // completed exploration only.
            sw.Stop();

            if (info != null)
            {
                info.AddResult(new AnalysisResult("Components", network.Components.Length, null, null));
                info.AddResult(new AnalysisResult("Exploration time", sw.Elapsed.TotalSeconds, "s", null));
                // The totals sum and maximise the per-component state counts, so they are computed
                // only when diagnostics are requested.
                if (collectDiagnostics)
                {
                    info.AddResult(new AnalysisResult("Total states", result.Item2.Sum(css => css.States.Length), null, null));
                    info.AddResult(new AnalysisResult("Max. states", result.Item2.Max(css => css.States.Length), null, null));
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a fresh explorer for each call, runs it to completion and returns its live
        /// arrays rather than copies.
        /// </summary>
        public static Tuple<SmallStateSet<T>[], SmallStateSpace[]> ExploreComponents<T>(this Network<T> network, int globalProjection, int[] componentProjections, string statusFormat, OperationState operationState) where T : struct, IState<T>
        {
            var explorer = new ComponentExplorer<T>(network, globalProjection, componentProjections);

            explorer.Explore(statusFormat, operationState);

            return Tuple.Create(explorer.ComponentStates, explorer.ComponentStateSpaces);
        }

        /// <summary>
        /// Two states count as equal when they agree on the given projection index, and both hash
        /// codes are computed over that same projection, so a hash set built on this comparer keeps
        /// one state per projected value.
        /// </summary>
        public sealed class ProjectionEqualityComparer<T> : IRefEqualityComparer<T> where T : struct, IState<T>
        {
            private readonly int projection;

            public ProjectionEqualityComparer(int projection)
            {
                this.projection = projection;
            }

            public bool Equals(ref T x, ref T y)
            {
                return x.Equals(ref y, projection);
            }

            public int GetHashCode(ref T obj)
            {
                return obj.GetHashCode(projection);
            }

            public int GetAlternativeHashCode(ref T obj)
            {
                return obj.GetAlternativeHashCode(projection);
            }

            public int Projection { get => projection; }
        }

        /// <summary>
        /// Holds per-component exploration state. For component c, states[c] is the set of local
        /// states found so far, deduplicated by that component's projection. agendaIndex[c] is the
        /// index of the next state in states[c] that has not been expanded yet. stateSpaces[c]
        /// collects the transitions and branches for states[c], addressed by state index.
        /// </summary>
        private sealed class ComponentExplorer<T> where T : struct, IState<T>
        {
            private readonly Network<T> network;
            private readonly int globalProjection;
            private readonly SmallStateSet<T>[] states;
            private readonly int[] agendaIndex;
            private readonly SmallStateSpace[] stateSpaces;


            /// <summary>
            /// componentProjections needs an entry for every component, because each component's
            /// state set deduplicates by its own projection.
            /// </summary>
            public ComponentExplorer(Network<T> network, int globalProjection, int[] componentProjections)
            {
                if (network == null)
                    throw new ArgumentNullException(nameof(network));

                this.network = network;
                this.globalProjection = globalProjection;
                states = new SmallStateSet<T>[network.Components.Length];
                agendaIndex = new int[network.Components.Length];
                stateSpaces = new SmallStateSpace[network.Components.Length];
                for (var c = 0; c < network.Components.Length; c++)
                {
                    states[c] = new SmallStateSet<T>(new global::Pelrifen.StateSpace.ProjectionEqualityComparer<T>(componentProjections[c]));
                    stateSpaces[c] = new SmallStateSpace();
                }
            }

            public void Explore(string statusFormat, OperationState operationState)
            {
                // globalParts keeps one state per distinct global projection. globalPartsAgenda
                // runs parallel to it: each entry holds the index of the component whose
                // transition found that part, or -1 once every component is to receive it.
                var globalParts = new SmallStateSet<T>(new global::Pelrifen.StateSpace.ProjectionEqualityComparer<T>(globalProjection));
                var globalPartsAgenda = new List<int>();

                try
                {
                    operationState.Status = string.Format(statusFormat, "collecting initial states");

                    // Initial state is local initial state + global initial state
                    var rng = new Random();
                    // The initial state is drawn with the random generator and stored as the first
                    // global part. Its agenda entry is -1, so the first synchronisation pass
                    // combines it with every component.
                    network.GetInitialState(rng, out globalParts.ReserveNext());
                    globalParts.AddNext(out var gpIndex);
                    globalPartsAgenda.Add(-1);

                    for (var c = 0; c < network.Components.Length; c++)
                    {
                        ref var cInitStateRef = ref states[c].ReserveNext();
                        // Each component starts from a full copy of the initial state, which its
                        // state set then reduces under its own projection.
                        globalParts[gpIndex].CopyTo(out cInitStateRef);

                        states[c].AddNext(out var cInitStateIndex);
                    }

                    var sync = new Synchronisation(0, network.Components.Length);
                    // All targets start at -1. Only the entry of the component being expanded is
                    // set, and that entry is reset to -1 when exploration moves on.
                    var targets = new int[network.Components.Length];
                    for (var t = 0; t < targets.Length; t++)
                        targets[t] = -1;

                    var componentIndex = 0;

                    // componentIndex doubles as a phase marker for the status text: -1 means the
                    // synchronisation pass, -2 means finalisation, and any other value names the
                    // component being explored along with its current state count.
                    string StatusFunc()
                    {
                        return string.Format(
                              statusFormat,
                              componentIndex == -1 ? "managing global variables"
                            : componentIndex == -2 ? "finalising components"
                            : ("exploring " + network.Components[componentIndex].Name + ": " + states[componentIndex].Count.ToString(CultureInfo.InvariantCulture) + " state" + (states[componentIndex].Count == 1 ? string.Empty : "s")));
                    }

                    // Adds one branch for every target of the transition that sync2 selects for
                    // the current component. Each successor is written into a reserved slot and
                    // added to the component's states. The branch probability is the network's
                    // probability multiplied by probabilityWeight. Branches accumulate until the
                    // caller closes the transition with AddTransition(currentIndex).
                    void RecordComponentTransition(ref T currentState2, Synchronisation sync2, double probabilityWeight, (SmallStateSet<T> cStates, Component<T> component) p)
                    {
                        targets[componentIndex] = 0;
                        // The target count is read again on every iteration, using the transition
                        // index held in sync2.
                        while (targets[componentIndex] < p.component.GetTargetCount(ref currentState2, sync2.Transitions[componentIndex]))
                        {
                            network.Jump(ref currentState2, sync2, targets, rng, null, null, out p.cStates.ReserveNext());

                            // Check if the state is new. If so, look up its global projection. If that's new as well, add a new global
                            // state with a new agenda entry
                            if (p.cStates.AddNext(out var cStatesIdx))
                            {
                                // Only a local state that is new can give a new global part. If
                                // its global projection is also new, the part is put on the
                                // agenda, tagged with the component that found it.
                                p.cStates[cStatesIdx].CopyTo(out globalParts.ReserveNext());
                                if (globalParts.AddNext(out var gpStateIdx))
                                    globalPartsAgenda.Add(componentIndex);
                            }

                            // cStatesIdx is the index of the successor whether it was just added
                            // or already present, so repeated successors add branches to the same
                            // index.
                            stateSpaces[componentIndex].AddBranch(network.GetProbability(ref currentState2, sync2, targets) * probabilityWeight, cStatesIdx);

                            targets[componentIndex]++;
                        }
                    }

                    // Outer fixpoint loop
                    using (operationState.SetStatusCallback(StatusFunc))
                    {
                        do
                        {
                            // (Re)start outer fixpoint loop - start processing of component states
                            componentIndex = 0;

                            // Loop over full background states
                            while (componentIndex < network.Components.Length)
                            {
                                // Cancellation is checked once per component per outer round, not
                                // once per state.
                                operationState.CancellationToken.ThrowIfCancellationRequested();

                                var cStates = states[componentIndex];
                                var component = network.Components[componentIndex];
                                // currentIndex is a reference into agendaIndex, so each increment
                                // advances the agenda permanently and later outer rounds resume
                                // where this one stopped.
                                ref var currentIndex = ref agendaIndex[componentIndex];

                                // Inner fixpoint loop
                                while (currentIndex < cStates.Count)
                                {
                                    ref var currentState = ref cStates[currentIndex];
                                    var rateSum = 0.0;
                                    var rateCount = 0;

                                    // Explore interactive transitions
                                    sync.Transitions[componentIndex] = 0;
                                    // First pass over the transitions. Each enabled interactive
                                    // transition, whose rate is NaN, becomes its own transition
                                    // with weight 1. Enabled Markovian transitions are only summed
                                    // and counted here.
                                    while (sync.Transitions[componentIndex] < component.GetTransitionCount(ref currentState))
                                    {
                                        if (component.GetDiscreteGuard(ref currentState, sync.Transitions[componentIndex]))
                                        {
                                            var transitionRate = component.GetRate(ref currentState, sync.Transitions[componentIndex]);

                                            if (double.IsNaN(transitionRate))
                                            {
                                                // interactive
                                                RecordComponentTransition(ref currentState, sync, 1.0, (cStates, component));
                                                stateSpaces[componentIndex].AddTransition(currentIndex);
                                            }
                                            else
                                            {
                                                // A non-positive rate would make the normalisation
                                                // below meaningless. The exception is reported by
                                                // the public wrapper.
                                                if (transitionRate <= 0.0)
                                                    throw new ExplorationException("The rate of a Markovian transition is zero or negative.");

                                                rateSum += transitionRate;
                                                rateCount++;
                                            }
                                        }

                                        sync.Transitions[componentIndex]++;
                                    }

                                    // Explore and normalise Markovian transitions
                                    if (rateCount > 0)
                                    {
                                        sync.Transitions[componentIndex] = 0;
                                        while (sync.Transitions[componentIndex] < component.GetTransitionCount(ref currentState))
                                        {
                                            if (component.GetDiscreteGuard(ref currentState, sync.Transitions[componentIndex])
                                                && !double.IsNaN(component.GetRate(ref currentState, sync.Transitions[componentIndex])))
                                            {
                                                // This pass revisits every enabled transition, but
                                                // interactive ones return NaN and are skipped.
                                                // Rates are read again rather than cached.
                                                RecordComponentTransition(
                                                    ref currentState,
                                                    sync,
                                                    component.GetRate(ref currentState, sync.Transitions[componentIndex]) / rateSum,
                                                    (cStates, component));
                                            }

                                            sync.Transitions[componentIndex]++;
                                        }

                                        // A single transition is closed here for all the Markovian
                                        // branches recorded above.
                                        stateSpaces[componentIndex].AddTransition(currentIndex);
                                    }

                                    currentIndex++;
                                }

                                // Increase to next component
                                sync.Transitions[componentIndex] = -1;
                                targets[componentIndex] = -1;
                                componentIndex++;
                            }

                            // Do a sequential, synchronous pass through the small states of all components, completing background states
                            componentIndex = -1;
                            // Counts are captured before the pass, so states added during the pass
                            // are not combined again within it. They lie beyond agendaIndex, so
                            // the next outer round expands them.
                            var lastProcessedIndices = states.SelectArray(s => s.Count);
                            for (var gpIdx = 0; gpIdx < globalParts.Count; gpIdx++)
                            {
                                ref var globalState = ref globalParts[gpIdx];

                                for (var c = 0; c < network.Components.Length; c++)
                                {
                                    // A global part is skipped for the component whose transition
                                    // found it, until its agenda entry is reset to -1.
                                    if (globalPartsAgenda[gpIdx] == c)
                                        continue;

                                    operationState.CancellationToken.ThrowIfCancellationRequested();

                                    var cStates = states[c];

                                    // Each older local state i is copied, the global part is
                                    // written over the copy's global projection, and the result is
                                    // added to the set. If the result is new, a transition with a
                                    // single branch of probability 1 leads from i to it. For
                                    // example, with 3 local states and 2 global parts, up to 6
                                    // combinations are tried, and duplicates add nothing.
                                    for (var i = 0; i < lastProcessedIndices[c]; i++)
                                    {
                                        ref var gsCopyStateRef = ref cStates.ReserveNext();
                                        cStates[i].CopyTo(out gsCopyStateRef);
                                        globalState.CopyTo(ref gsCopyStateRef, globalProjection);
                                        if (cStates.AddNext(out var gsCopyStateIdx))
                                        {
                                            stateSpaces[c].AddBranch(1.0, gsCopyStateIdx);
                                            stateSpaces[c].AddTransition(i);
                                        }
                                    }
                                }

                                // Once processed, the part is combined with every component in
                                // later passes, including the component that found it.
                                globalPartsAgenda[gpIdx] = -1;
                            }
                        } while (CheckHaveWork());

                        // Finalise the small states
                        componentIndex = -2;
                        // Each state space is finalised with its component's final state count.
                        for (var c = 0; c < network.Components.Length; c++)
                            stateSpaces[c].Finalise(states[c].Count);
                    }

                    // Progress is set to 1 only on success. MarkCompleted in the finally block
                    // runs in every case.
                    operationState.Progress = 1.0f;
                }
                finally
                {
                    operationState.MarkCompleted();
                }
            }

            /// <summary>
            /// Returns true while any component has states beyond its agenda index, which after a
            /// synchronisation pass means that combined states still need expanding.
            /// </summary>
            private bool CheckHaveWork()
            {
                for (var c = 0; c < network.Components.Length; c++)
                    if (agendaIndex[c] < states[c].Count)
                        return true;
                return false;
            }

            /// <summary>
            /// Both properties expose the explorer's internal arrays directly, with no copy.
            /// </summary>
            public SmallStateSet<T>[] ComponentStates { get => states; }
            public SmallStateSpace[] ComponentStateSpaces { get => stateSpaces; }
        }
    }
}
