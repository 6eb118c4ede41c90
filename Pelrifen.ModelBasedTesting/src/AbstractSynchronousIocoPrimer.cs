using System;
using System.Collections.Generic;

using Pelrifen.Exploration;

namespace Pelrifen.ModelBasedTesting
{ 
    /// <summary>
    /// Synchronous variant: a model state stands directly for a tester state, so there is no
    /// buffer.
    /// </summary>
    public abstract class AbstractSynchronousIocoPrimer<T> : AbstractIocoPrimer<T, T> where T : struct, IState<T>
    {
        public AbstractSynchronousIocoPrimer(IExplorer<T> explorer) : base(explorer)
        {}

        public override void Reset()
        {
            // Clearing first keeps states from an earlier run out of the new run.
            states.Clear();
            var initialState = explorer.GetInitialState();
            states.Add(initialState);
            ExpandToTauClosure();
        }

        // Checks for all states in 'states' if they are sender points
        // Computes post(state, 't') for all sender points
        // post('sendpoint', t) is empty if 't' is not available
        // the set of all states obtained for all sender points is assigned to 'states'
        protected override void EvolveSystemWithOutput(Action action)
        {
            if (action.IoType != IoType.Output)
            {
                throw new ArgumentException("EvolveSystemWithOutput(...) may only be called with an Transition with IoType.Output.");
            }

            // A HashSet merges duplicate targets reached from different source states before they
            // are copied back into the list.
            var newStates = new HashSet<T>();

            foreach (var state in states)
            {
                var targetStates = explorer.GetTargetStates(state, action);
                newStates.AddAll(targetStates);
                // Quiescence has no model transition. A state with no output and no internal
                // transitions survives it unchanged, so an observed quiescence matches it.
                if (action is Quiescence && explorer.GetOutputTransitions(state).Length == 0 && explorer.GetInternalTransitions(state).Length == 0)
                {
                    newStates.Add(state);
                }
            }

            states.Clear();
            states.AddAll(newStates);
        }

        // computes tau closure (i.e. expands current state set with all states reachable by following 0 or more transitions with action 'tau', and removes all non-final states)
        protected override void ExpandToTauClosure()
        {
            var newStates = new List<T>();
            var queue = new Queue<T>(this.states);
            var visitedStates = new HashSet<T>();

            while (queue.Count > 0)
            {
                var state = queue.Dequeue();

                // The state is marked visited on dequeue, not on enqueue. A state can sit in the
                // queue twice and then be added to newStates twice.
                visitedStates.Add(state);

                var internalTransitions = explorer.GetInternalTransitions(state);

                foreach (var transition in internalTransitions)
                {
                    var targetState = transition.TargetState;

                    if (!visitedStates.Contains(targetState))
                    {
                        queue.Enqueue(targetState);
                    }
                }

                var outTransitions = explorer.GetTransitions(state);

                // A state is kept only if it has a visible transition or is a deadlock. States
                // with only internal transitions are unstable and are dropped. For example, 3
                // transitions of which 3 are internal means the state is dropped.
                if (outTransitions.Length - internalTransitions.Length > 0 || outTransitions.Length == 0)
                {
                    newStates.Add(state);
                }
            }

            states = newStates;
        }
    }
}
