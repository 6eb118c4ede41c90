/*
 * Answers questions about a Pelrifen network's state space in IO terms. For a given state it takes
 * the enabled edges as Synchronisation values from specification.GetTransitions. It turns each
 * edge's label into an Action through the IIoRepresenter and computes successor states with Jump.
 * Every query looks labels up in labelArray, which the constructor fills once from the network's
 * edge labels. Initial and target states are computed with a Random seeded to 0, so any random
 * draws the network makes repeat between calls. SelfTest walks the reachable states breadth first
 * with these same queries and prints what it finds.
 */
using Pelrifen.Exploration;
using System;
using System.Collections.Generic;

namespace Pelrifen.ModelBasedTesting {
    /// <summary>
    /// Wraps a Pelrifen network and exposes its states and transitions as IO-labelled actions, using
    /// ioRepresenter to classify edge labels.
    /// </summary>
    public class ExplorerImpl<T> : IExplorer<T> where T : struct, IState<T> {

        private Network<T> specification;
        private IIoRepresenter ioRepresenter;
        private string[] labelArray;

        /// <summary>
        /// Both dependencies are checked here because every query uses them, so a null fails at
        /// construction rather than on the first lookup.
        /// </summary>
        public ExplorerImpl(Network<T> specification, IIoRepresenter ioRepresenter) {
            if (specification == null) {
                throw new ArgumentNullException(nameof(specification));
            }
            if (ioRepresenter == null) {
                throw new ArgumentNullException(nameof(ioRepresenter));
            }
            this.specification = specification;
            this.ioRepresenter = ioRepresenter;
            // Edge labels are cached once; Synchronisation.Label is used as an index into this
            // array. Unlabelled edges (slot 0 is null) yield the empty string, an internal action.
            this.labelArray = Array.ConvertAll(specification.EdgeLabels, label => label ?? string.Empty);
        }

        public T GetInitialState() {
            // The fixed seed 0 means any random choice the network makes for the initial state
            // repeats on every call.
            T state;
            specification.GetInitialState(new Random(0), out state);
            return state;
        }

        public Synchronisation[] GetSynchronisationTypeTransitions(T state) {
            // state is this method's own copy of the struct, so passing it by ref cannot change
            // the caller's value.
            return specification.GetTransitions(ref state, false);
        }

        public Transition<T>[] GetTransitions(T state) {
            // Builds one Transition per enabled edge, in the network's order, with its target
            // already computed, so n edges cost n Jump calls; edges with equal labels stay as
            // separate entries.
            Synchronisation[] transitions = specification.GetTransitions(ref state, false);
            Transition<T>[] newTransitions = new Transition<T>[transitions.Length];
            for (int i = 0; i < transitions.Length; i++) {
                T targetState = GetTargetState(state, transitions[i]);
                newTransitions[i] = new Transition<T>(
                    ioRepresenter.GetActionFrom(labelArray[transitions[i].Label]),
                    state,
                    targetState,
                    transitions[i]
                );
            }
            return newTransitions;
        }

        public Transition<T>[] GetOutputTransitions(T state) {
            Synchronisation[] transitions = specification.GetTransitions(ref state, false);
            // Builds the full Transition, target included, for every edge and keeps those the
            // Transition classifies as output; a state with no output edges gives an empty array.
            List<Transition<T>> outputTransitions = new List<Transition<T>>();
            foreach (Synchronisation transition in transitions) {
                T targetState = GetTargetState(state, transition);
                Transition<T> trans = new Transition<T>(
                    ioRepresenter.GetActionFrom(labelArray[transition.Label]),
                    state,
                    targetState,
                    transition
                );
                if (trans.IsOutputTransition()) {
                    outputTransitions.Add(trans);
                }
            }
            return outputTransitions.ToArray();
        }

        public Transition<T>[] GetInputTransitions(T state) {
            Synchronisation[] transitions = specification.GetTransitions(ref state, false);
            // Same pattern as GetOutputTransitions, keeping only transitions classified as input.
            List<Transition<T>> inputTransitions = new List<Transition<T>>();
            foreach (Synchronisation transition in transitions) {
                T targetState = GetTargetState(state, transition);
                Transition<T> trans = new Transition<T>(
                    ioRepresenter.GetActionFrom(labelArray[transition.Label]),
                    state,
                    targetState,
                    transition
                );
                if (trans.IsInputTransition()) {
                    inputTransitions.Add(trans);
                }
            }
            return inputTransitions.ToArray();
        }

        public Transition<T>[] GetInternalTransitions(T state) {
            Synchronisation[] transitions = specification.GetTransitions(ref state, false);
            // Keeps only internal transitions; SimulatorAdapter's closure walk is built on this.
            List<Transition<T>> internalTransitions = new List<Transition<T>>();
            foreach (Synchronisation transition in transitions) {
                T targetState = GetTargetState(state, transition);
                Transition<T> trans = new Transition<T>(
                        ioRepresenter.GetActionFrom(labelArray[transition.Label]),
                        state,
                        targetState,
                        transition
                    );
                if (trans.IsInternalTransition()) {
                    internalTransitions.Add(trans);
                }
            }
            return internalTransitions.ToArray();
        }

        public Action[] GetActions(T state) {
            Synchronisation[] transitions = specification.GetTransitions(ref state, false);
            // The set merges edges whose labels map to equal Actions, so two edges that both give
            // the input valid_lss_set produce one entry; the result's order follows the set, not
            // the edges.
            HashSet<Action> actionSet = new HashSet<Action>();
            for (int i = 0; i < transitions.Length; i++) {
                actionSet.Add(ioRepresenter.GetActionFrom(labelArray[transitions[i].Label]));
            }
            return actionSet.ToArray();
        }

        public Action[] GetOutputActions(T state) {
            Synchronisation[] transitions = specification.GetTransitions(ref state, false);
            // These action queries need only labels, so unlike the transition filters they compute
            // no target states.
            HashSet<Action> actionSet = new HashSet<Action>();
            foreach (Synchronisation transition in transitions) {
                var action = ioRepresenter.GetActionFrom(labelArray[transition.Label]);
                if (action.IsOutputAction()) {
                    actionSet.Add(action);
                }
            }
            return actionSet.ToArray();
        }

        public Action[] GetInputActions(T state) {
            Synchronisation[] transitions = specification.GetTransitions(ref state, false);
            HashSet<Action> actionSet = new HashSet<Action>();
            foreach (Synchronisation transition in transitions) {
                var action = ioRepresenter.GetActionFrom(labelArray[transition.Label]);
                if (action.IsInputAction()) {
                    actionSet.Add(action);
                }
            }
            return actionSet.ToArray();
        }

        public Action[] GetInternalActions(T state) {
            Synchronisation[] transitions = specification.GetTransitions(ref state, false);
            HashSet<Action> actionSet = new HashSet<Action>();
            foreach (Synchronisation transition in transitions) {
                var action = ioRepresenter.GetActionFrom(labelArray[transition.Label]);
                if (action.IsInternalAction()) {
                    actionSet.Add(action);
                }
            }
            return actionSet.ToArray();
        }

        public T GetTargetState(T originState, Synchronisation transition) {
            T resultingState;
            // Each call passes a fresh zero-filled int array of transition.Length and a Random
            // seeded to 0, so the same state and edge make the same draws every time.
            specification.Jump(ref originState, transition, new int[transition.Length], new Random(0), null, null, out resultingState);
            return resultingState;
        }

        public T[] GetTargetStates(T originState, Action action) {
            // Collects the distinct targets of edges whose label maps to an Action equal to
            // action; an action not enabled in originState gives an empty array.
            HashSet<T> newStates = new HashSet<T>();
            foreach (Synchronisation synchronisation in specification.GetTransitions(ref originState, false)) {
                if (ioRepresenter.GetActionFrom(labelArray[synchronisation.Label]).Equals(action)) {
                    T newState = GetTargetState(originState, synchronisation);
                    newStates.Add(newState);
                }
            }

            return newStates.ToArray();
        }

        /// <summary>
        /// Tests the implementation and writes the results to the console.
        /// Only works if the corresponding pelrifen model only has deterministic edges and no clocks.
        /// </summary>
        public void SelfTest() {
            // Explores level by level; states are remembered across levels, so only states found
            // for the first time are expanded in the next round.
            HashSet<T?> visitedStates = new HashSet<T?>();
            T initialState = GetInitialState();
            visitedStates.Add(initialState);
            // The first level is the set of transitions leaving the initial state.
            List<Transition<T>> workList = new List<Transition<T>>(GetTransitions(initialState));
            while (workList.Count > 0) {
                HashSet<T?> newStates = new HashSet<T?>();
                // Example: if the initial state has two edges to the same unseen state, this level
                // prints "Found 2 transitions." followed by "Found 1 states".
                Console.WriteLine("Found " + workList.Count + " transitions.");

                foreach (Transition<T> trans in workList) {
                    Console.WriteLine(ioRepresenter.ActionToString(trans.Action));
                    // Add returns false for a state seen on any earlier level, so each state is
                    // expanded at most once and the loop ends on the first level that finds
                    // nothing new.
                    if (visitedStates.Add(trans.TargetState)) {
                        newStates.Add(trans.TargetState);
                    }
                }

                workList.Clear();

                Console.WriteLine("Found " + newStates.Count + " states");

                // The cast unwraps the nullable; every entry came from a TargetState, so none is
                // null.
                foreach (T? state in newStates) {
                    workList.AddAll(GetTransitions((T)state));
                }

            }
        }


    }
}
