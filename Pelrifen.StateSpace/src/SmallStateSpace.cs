/*
 * Builds a small state space by appending branches and transitions in any source order, then turns
 * them into a compact layout on Finalise. Each transition points at a run of consecutive branches,
 * and after Finalise each state points at a run of consecutive transitions, which Finalise sorts
 * by source state. The States, Transitions and Branches getters throw until Finalise has run, and
 * Finalise runs at most once.
 */
using System;

namespace Pelrifen.StateSpace
{
    /// <summary>
    /// A partitionless mutable and small state space representation.
    /// </summary>
    public sealed class SmallStateSpace
    {
        private State[] states;
        private Transition[] transitions;
        private Branch[] branches;
        private int transitionCount;
        private int branchCount;
        /// <summary>
        /// Index of the first branch added since the last AddTransition, or -1 when none has been
        /// added yet.
        /// </summary>
        private int firstBranchIndex = -1;

        public SmallStateSpace()
        {
            states = null; // before finalisation
            transitions = new Transition[16]; // not sorted yet
            branches = new Branch[16];
        }

        /// <summary>
        /// Closes the transition whose branches were added just before it, so each transition needs
        /// its AddBranch calls first. Example: branches 0 to 2 are added, then AddTransition gives
        /// BranchIndex 0 and BranchCount 3; two more branches and AddTransition give BranchIndex 3
        /// and BranchCount 2.
        /// </summary>
        public void AddTransition(int sourceStateIndex)
        {
            // this transition does not know yet how many branches are associated with it,
            // but it will know this information once it is finalised
            // just remember the branch index, which is fix at this point, since states and
            // transitions are always added, but never removed
            if (transitions.Length == transitionCount)
            {
                // The checked context makes a doubled length beyond int range throw instead of
                // wrapping.
                Array.Resize(ref transitions, checked(transitions.Length * 2));
            }

            transitions[transitionCount].SourceStateIndex = sourceStateIndex;
            transitions[transitionCount].BranchCount = branchCount - firstBranchIndex;
            transitions[transitionCount].BranchIndex = firstBranchIndex;

            firstBranchIndex = -1;
            transitionCount++;
        }

        public void AddBranch(double probability, int targetStateIndex)
        {
            if (branches.Length == branchCount)
            {
                Array.Resize(ref branches, checked(branches.Length * 2));
            }

            branches[branchCount].Probability = probability;
            branches[branchCount].TargetStateIndex = targetStateIndex;

            if (firstBranchIndex == -1)
            {
                firstBranchIndex = branchCount;
            }

            branchCount++;
        }

        public void Finalise(int stateCount)
        {
            if (states != null)
            {
                throw new InvalidOperationException();
            }

            // trim arrays to actual length
            Array.Resize(ref transitions, transitionCount);
            Array.Resize(ref branches, branchCount);

            // sort transitions by source state (can be done in-place)
            Array.Sort(transitions, (x, y) => x.SourceStateIndex.CompareTo(y.SourceStateIndex));

            // copy pseudo-states and set indizes accordingly
            states = new State[stateCount];

            var transitionCounter = 0;
            var stateIndex = 0;
            // The loop runs one step past the end so the last state's run is written. Example with
            // sources 0, 0, 2: at i 2, state 0 gets TransitionIndex 0 and count 2; at i 3, state 2
            // gets index 2 and count 1; state 1 keeps count 0. An empty transition array still
            // writes states[0], so stateCount must be at least 1.
            for (var i = 0; i <= transitions.Length; i++)
            {
                if (i == transitions.Length || transitions[i].SourceStateIndex != stateIndex)
                {
                    // state is complete / no more transitions remain for this state
                    states[stateIndex].TransitionCount = transitionCounter;
                    states[stateIndex].TransitionIndex = i - transitionCounter;
                    transitionCounter = 0; // for next state
                    if (i != transitions.Length)
                    {
                        stateIndex = transitions[i].SourceStateIndex;
                    }
                    // else state count is complete
                }

                transitionCounter++;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException before Finalise; afterwards it returns the internal
        /// array itself, so changes to it affect this space.
        /// </summary>
        public State[] States
        {
            get
            {
                if (states == null)
                {
                    throw new InvalidOperationException();
                }

                return states;
            }
        }

        public Transition[] Transitions
        {
            get
            {
                if (states == null)
                {
                    throw new InvalidOperationException();
                }

                return transitions;
            }
        }

        public Branch[] Branches
        {
            get
            {
                if (states == null)
                {
                    throw new InvalidOperationException();
                }

                return branches;
            }
        }

        /// <summary>
        /// TransitionIndex is the position of the state's first transition in the sorted
        /// Transitions array, and TransitionCount is the length of that run.
        /// </summary>
        public struct State
        {
            public int TransitionCount;

            public int TransitionIndex;

            public State(int transitionCount, int transitionIndex)
            {
                TransitionCount = transitionCount;
                TransitionIndex = transitionIndex;
            }
        }

        public struct Transition
        {
            public int SourceStateIndex;

            public int BranchCount;

            public int BranchIndex;

            public Transition(int sourceStateIndex, int branchCount, int branchIndex)
            {
                SourceStateIndex = sourceStateIndex;
                BranchCount = branchCount;
                BranchIndex = branchIndex;
            }
        }

        public struct Branch
        {
            public double Probability;

            public int TargetStateIndex;

            public Branch(double probability, int targetStateIndex)
            {
                Probability = probability;
                TargetStateIndex = targetStateIndex;
            }

            public override string ToString() => Probability.ToString() + ": " + TargetStateIndex.ToString();
        }
    }
}
