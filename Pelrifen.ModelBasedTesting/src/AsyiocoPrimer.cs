using System;
using System.Collections.Generic;

using Pelrifen.Exploration;

namespace Pelrifen.ModelBasedTesting
{
	/// <summary>
	/// Asynchronous variant: each tracked state pairs a model state with the inputs the tester has
	/// sent but the model has not yet consumed.
	/// </summary>
	public class AsyiocoPrimer<T> : AbstractIocoPrimer<T, AsynchronousCommuncationState<T>> where T : struct, IState<T>
	{
        public AsyiocoPrimer(IExplorer<T> explorer) : base(explorer)
        {}

        public override List<Action> GetAvailableInputActions()
        {
            var inputActions = new HashSet<Action>();

            foreach (var state in states)
            {
                // Inputs are offered only from states with an empty buffer. A state with pending
                // input would consume that input first.
                if (state.IsStable())
                {
                    inputActions.AddAll(explorer.GetInputActions(state.State));
                }
            }

            return new List<Action>(inputActions);
        }

        public override List<Action> GetAvailableOutputActions()
        {
            var outputActions = new HashSet<Action>();

            foreach (var state in states)
            {
                var outActions = explorer.GetOutputActions(state.State);
                outputActions.AddAll(outActions);

                // A state with no outputs and no internal actions is quiescent, so Quiescence
                // counts as an observable output for it.
                if (outActions.Length == 0 && explorer.GetInternalActions(state.State).Length == 0)
                {
                    outputActions.Add(new Quiescence());
                }
            }

            return new List<Action>(outputActions);
        }

        public override void Reset()
        {
            states.Clear();
            var initialState = explorer.GetInitialState();
            states.Add(new AsynchronousCommuncationState<T>(initialState));
            
            ExpandToTauClosure();
        }


        public override Tuple<TestVerdict, ExhibitionResult> EvolveSystemWith(Action action)
        {
            // Stability has to be sampled before evolving, because evolving replaces the state
            // set.
            var containsStableState = IsStableSystem();

            switch (action.IoType)
            {
                case IoType.Input:
                    EvolveSystemWithInput(action);
                    break;
                case IoType.Output:
                    EvolveSystemWithOutput(action);
                    break;
                default:
                    throw new ArgumentException("Can not evolve system with an action being neither of IoType.Input nor .Output.");
            }

            if (states.Count == 0)
            {
                switch (action.IoType)
                {
                    // If input is not enabled, then iut is input, enabling all behaviours.
                    case IoType.Input:
                        return new Tuple<TestVerdict, ExhibitionResult>(TestVerdict.Pass, ExhibitionResult.None);
                    case IoType.Output:
                        // An output that no state explains fails only if some state was stable. If
                        // every state still had buffered input, the output may come before the
                        // input is consumed, so the run passes.
                        if (containsStableState)
                        {
                            return new Tuple<TestVerdict, ExhibitionResult>(TestVerdict.Fail, ExhibitionResult.None);
                        }
                        return new Tuple<TestVerdict, ExhibitionResult>(TestVerdict.Pass, ExhibitionResult.None);
                    default:
                        throw new ArgumentException("Can not evolve system with an action being neither of IoType.Input nor .Output.");
                }
            }

            ExpandToTauClosure();

            return new Tuple<TestVerdict, ExhibitionResult>(TestVerdict.None, ExhibitionResult.None);
        }

        //--- overridden helper methods --- 

		// computes post(state, 't') for all states in 'states'
		// post(state, t) is empty if 't' is not available or not sender state
		// the set of all states obtained for all states in 'states' is assigned to 'states'
		protected override void EvolveSystemWithInput(Action action)
		{
			if (action.IoType != IoType.Input)
			{
                throw new ArgumentException("EvolveSystemWithInput(...) may only be called with an Transition with IoType.Input.");
            }

			//Enqueue input in current state and states with unfinished output
            var newStates = new HashSet<AsynchronousCommuncationState<T>>();

            foreach (var state in states)
            {
                // Enqueue input
                var stateBuffered = state.Copy();
                // Each state keeps a buffered branch where the input is still in transit, even if
                // the model could take it right away.
                stateBuffered.InputBuffer.Add(action);
                newStates.Add(stateBuffered);

                // Only states with an empty buffer can take the input directly. Otherwise it would
                // overtake earlier buffered inputs.
                if (state.IsStable())
                {
                    var targetStates = explorer.GetTargetStates(state.State, action);

                    foreach (var targetState in targetStates)
                    {
                        var asyState = new AsynchronousCommuncationState<T>(targetState);
                        newStates.Add(asyState);
                    }
                }
            }

            states.Clear();
			states.AddAll(newStates);
		}

		// checks for all states in 'states' if they are sender points
		// computes post(state, 't') for all sender points
		// post('sendpoint', t) is empty if 't' is not available
		// the set of all states obtained for all sender points is assigned to 'states'
		protected override void EvolveSystemWithOutput(Action action)
		{
            if (action.IoType != IoType.Output)
            {
                throw new ArgumentException("EvolveSystemWithOutput(...) may only be called with an Transition with IoType.Output.");
            }

			// Send output to all states, whose buffer front equals action.

			 var newStates = new HashSet<AsynchronousCommuncationState<T>>();

            foreach (var state in states)
            {
                // Quiescence is matched only against stable states. With pending input the system
                // is not yet at rest.
                if (!(action is Quiescence) || state.IsStable())
                {
                    var targetStates = explorer.GetTargetStates(state.State, action);

                    foreach (var targetState in targetStates)
                    {
                        // The buffer is copied so states derived from one source do not share a
                        // mutable list.
                        var asyState = new AsynchronousCommuncationState<T>(targetState, state.GetInputBufferCopy());
                        newStates.Add(asyState);
                    }

                    // A stable quiescent state stays as it is. This is the same rule as in the
                    // synchronous primer.
                    if (action is Quiescence && explorer.GetOutputActions(state.State).Length == 0 && explorer.GetInternalActions(state.State).Length == 0)
                    {
                        newStates.Add(state);
                    }
                }
            }

            states.Clear();
            states.AddAll(newStates);

            // After an output, pending buffered inputs may be consumed. That is why this closure
            // is used here instead of the plain tau closure.
            ExpandToTauOutputClosure();
		}

        // computes tau closure (i.e. expands current state set with all states reachable by following 0 or more transitions with action 'tau', and removes all non-final states)
        protected void ExpandToTauOutputClosure()
        {
            // Fringe: Queue initialized with current states.
            var newStates = new List<AsynchronousCommuncationState<T>>();
            var queue = new Queue<AsynchronousCommuncationState<T>>(this.states);
            var visitedStates = new HashSet<AsynchronousCommuncationState<T>>();

            // While fringe is not empty
            // dequeue a state
            // for each outgoing transition 't' of this state
            // if 't' is a tau transition, enqueue target state
            // otherwise (if 't' is a label from Sigma)
            //  if 't' == currentstate.inputqueue.front
            //      enqueue targetState( and remove 't' from the input queue
            // add current state to newStates if it has no outgoing tau transitions

            while (queue.Count > 0)
            {
                var state = queue.Dequeue();

                // As in the synchronous closure, a state is marked visited on dequeue. A state can
                // be queued twice before its first visit.
                visitedStates.Add(state);

                var hasNonTauTransition = false;

                var stateTransitions = explorer.GetTransitions(state.State);

                foreach (var transition in stateTransitions)
                {
                    // Enqueue state, if there is at least one tau transition.
                    if (transition.IsInternalTransition())
                    {
                        var tauState = new AsynchronousCommuncationState<T>(transition.TargetState, state.GetInputBufferCopy());
                      
                        if (!visitedStates.Contains(tauState))
                        {
                            queue.Enqueue(tauState);
                        }
                    }
                    else
                    {
                        // Indicating that the state has an outgoing not tau transition.
                        hasNonTauTransition = true;

                        // Enqueue resulting state of completing the immediate label, if
                        // the label is the next input in the queue.
                        if (!state.IsStable())
                        {
                            // Only the head of the buffer may be consumed, so inputs are taken in
                            // the order they were sent. For example, with buffer [a, b], a
                            // transition on b is not followed.
                            if (transition.Action.Equals(state.InputBuffer[0]))
                            {
                                var inputBufferCopy = state.GetInputBufferCopy();
                                // Removing the head from a copy leaves the buffer of the source
                                // state untouched for its other branches.
                                inputBufferCopy.RemoveAt(0);
                                var expandedState = new AsynchronousCommuncationState<T>(transition.TargetState, inputBufferCopy);

                                if (!visitedStates.Contains(expandedState))
                                {
                                    queue.Enqueue(expandedState);
                                }
                            }
                        }
                    }
                }

                // The state has no tau outgoing transitions or a not tau transitions,
                // although it has outgoing transitions. Add it to the new states.
                if (hasNonTauTransition || stateTransitions.Length == 0)
                {
                    // A state that matches its buffer head is still kept itself, because the input
                    // may not yet have been consumed.
                    newStates.Add(state);
                }
            }

            this.states = newStates;
        }

        /// <summary>
        /// Computes tau closure (i.e. expands current state set with all states reachable by following 0 or more transitions with action 'tau', and removes all non-final states).
        /// </summary>
        protected override void ExpandToTauClosure()
        {
            // Fringe: Queue initialized with current states.
            var newStates = new List<AsynchronousCommuncationState<T>>();
            var queue = new Queue<AsynchronousCommuncationState<T>>(this.states);
            var visitedStates = new HashSet<AsynchronousCommuncationState<T>>();

            // While fringe is not empty
            // dequeue a state
            // for each outgoing transition 't' of this state
            // if 't' is a tau transition, enqueue target state
            // otherwise (if 't' is a label from Sigma)
            //  if 't' == currentstate.inputqueue.front
            //      enqueue targetState( and remove 't' from the input queue
            // add current state to newStates if it has no outgoing tau transitions

            while (queue.Count > 0)
            {
                var state = queue.Dequeue();

                visitedStates.Add(state);

                var hasNonTauTransition = false;

                // Unlike the output closure, buffered inputs are never consumed here. Only
                // internal steps are followed.
                var stateTransitions = explorer.GetTransitions(state.State);

                foreach (var transition in stateTransitions)
                {
                    // Enqueue state, if there is at least one tau transition.
                    if (transition.IsInternalTransition())
                    {
                        var tauState = new AsynchronousCommuncationState<T>(transition.TargetState, state.GetInputBufferCopy());

                        if (!visitedStates.Contains(tauState))
                        {
                            queue.Enqueue(tauState);
                        }
                    }
                    else
                    {
                        // Indicating that the state has an outgoing not tau transition.
                        hasNonTauTransition = true;
                    }
                }

                // The state has no tau outgoing transitions or a not tau transitions,
                // although it has outgoing transitions. Add it to the new states.
                if (hasNonTauTransition || stateTransitions.Length == 0)
                {
                    newStates.Add(state);
                }
            }

            states = newStates;
        }

        protected bool IsStableSystem()
        {
            foreach (var state in states)
            {
                if (state.IsStable())
                {
                    return true;
                }
            }
            return false;
        }
	}
}
