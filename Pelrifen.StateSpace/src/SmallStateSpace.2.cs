using Pelrifen.Exploration;

using System;
using System.Diagnostics.CodeAnalysis;

namespace Pelrifen.StateSpace {
    /// <summary>
    ///   Represents a compact in-memory state space representation.
    /// </summary>
    public sealed class SmallStateSpace {
        /// <summary>
        ///   Initializes a new instance of the <see cref="SmallStateSpace" /> class.
        /// </summary>
        public SmallStateSpace () {
            // A null states array marks the space as not finalised; the accessors throw until
            // Finalise has run.
            states = null!;
            transitions = new Transition[16];
            branches = new Branch[16];
        }

        /// <summary>
        ///   Represents a state of the state space.
        /// </summary>
        public struct State {
            /// <summary>
            ///   The number of transitions.
            /// </summary>
            public int TransitionCount;

            /// <summary>
            ///   The index of the first transition.
            /// </summary>
            public int TransitionIndex;

            public State (int transitionCount, int transitionIndex) => (TransitionCount, TransitionIndex) = (transitionCount, transitionIndex);
        }

        /// <summary>
        ///   Represents a transition to multiple probabilistic branches.
        /// </summary>
        public struct Transition {
            /// <summary>
            ///   The index of the source state.
            /// </summary>
            public int SourceStateIndex;

            /// <summary>
            ///   The number of probabilistic branches.
            /// </summary>
            public int BranchCount;

            /// <summary>
            ///   The index of the first branch.
            /// </summary>
            public int BranchIndex;

            public Transition (int sourceStateIndex, int branchCount, int branchIndex) => (SourceStateIndex, BranchCount, BranchIndex) = (sourceStateIndex, branchCount, branchIndex);
        }

        /// <summary>
        ///   Represents the target state of a probabilistic transition.
        /// </summary>
        public struct Branch {
            /// <summary>
            ///   The probability of the branch.
            /// </summary>
            public double Probability;

            /// <summary>
            ///   The index of the target state.
            /// </summary>
            public int TargetStateIndex;

            public Branch (double probability, int targetStateIndex) => (Probability, TargetStateIndex) = (probability, targetStateIndex);

            /// <summary>
            ///   A string representation of the object.
            /// </summary>
            public override string ToString () => Probability + ": " + TargetStateIndex;
        }

        /// <summary>
        ///   Adds a new probabilistic transition.
        /// </summary>
        public void AddTransition (int sourceStateIndex) {
            // The checked block makes a doubling past Int32.MaxValue throw instead of wrapping
            // around to a negative size.
            if (transitions.Length == transitionCount) {
                checked {
                    Array.Resize(ref transitions, transitions.Length * 2);
                }
            }

            transitions[transitionCount].SourceStateIndex = sourceStateIndex;
            // The branches of this transition are the ones added since the last AddTransition, so
            // AddBranch must be called first. If no branch was added, firstBranchIndex is -1.
            transitions[transitionCount].BranchCount = branchCount - firstBranchIndex;
            transitions[transitionCount].BranchIndex = firstBranchIndex;

            // This resets the marker so the next AddBranch starts a new transition.
            firstBranchIndex = -1;
            transitionCount++;
        }

        /// <summary>
        ///   Adds a new probabilistic branch.
        /// </summary>
        public void AddBranch (double probability, int targetStateIndex) {
            if (branches.Length == branchCount) {
                checked {
                    Array.Resize(ref branches, branches.Length * 2);
                }
            }

            branches[branchCount].Probability = probability;
            branches[branchCount].TargetStateIndex = targetStateIndex;
            if (firstBranchIndex == -1)
                firstBranchIndex = branchCount;

            ++branchCount;
        }

        /// <summary>
        ///   Finalises the state space.
        /// </summary>
        /// <param name="stateCount">The number of states in the state set.</param>
        public void Finalise (int stateCount) {
            if (states is not null)
                throw new InvalidOperationException();

            // The arrays are trimmed to their used lengths, so Transitions.Length and
            // Branches.Length equal the real counts.
            Array.Resize(ref transitions, transitionCount);
            Array.Resize(ref branches, branchCount);

            // Array.Sort is not stable, so transitions from the same source may lose the order in
            // which they were added.
            Array.Sort(transitions, (x, y) => x.SourceStateIndex.CompareTo(y.SourceStateIndex));

            states = new State[stateCount];

            var stateTransitionCount = 0;
            var sourceStateIndex = 0;
            // The extra iteration at i == Length flushes the last group. For example, sources
            // [0,0,2] give state 0 = (count 2, index 0) and state 2 = (count 1, index 2), while
            // state 1 keeps (0,0).
            for (var i = 0; i <= transitions.Length; ++i) {
                if (i == transitions.Length || transitions[i].SourceStateIndex != sourceStateIndex) {
                    states[sourceStateIndex].TransitionCount = stateTransitionCount;
                    states[sourceStateIndex].TransitionIndex = i - stateTransitionCount;
                    stateTransitionCount = 0;

                    if (i != transitions.Length)
                        sourceStateIndex = transitions[i].SourceStateIndex;
                }

                ++stateTransitionCount;
            }
        }

        /// <summary>
        ///   Gets the array of states. Can only be called after <see cref="Finalise" /> has been called.
        /// </summary>
        public State[] States {
            get {
                if (states is null)
                    throw new InvalidOperationException();

                return states;
            }
        }

        /// <summary>
        ///   Gets the array of transitions. Can only be called after <see cref="Finalise" /> has been called.
        /// </summary>
        public Transition[] Transitions {
            get {
                if (states is null)
                    throw new InvalidOperationException();

                return transitions;
            }
        }

        /// <summary>
        ///   Gets the array of branches. Can only be called after <see cref="Finalise" /> has been called.
        /// </summary>
        public Branch[] Branches {
            get {
                if (states is null)
                    throw new InvalidOperationException();

                return branches;
            }
        }

        /// <summary>
        ///   The array of states.
        /// </summary>
        private State[] states;

        /// <summary>
        ///   The array of transitions.
        /// </summary>
        private Transition[] transitions;

        /// <summary>
        ///   The array of probabilistic branches.
        /// </summary>
        private Branch[] branches;

        /// <summary>
        ///   The number of transitions.
        /// </summary>
        private int transitionCount;

        /// <summary>
        ///   The number of branches.
        /// </summary>
        private int branchCount;

        /// <summary>
        ///   The index of the first branch of the current transition.
        /// </summary>
        private int firstBranchIndex = -1;
    }
}
