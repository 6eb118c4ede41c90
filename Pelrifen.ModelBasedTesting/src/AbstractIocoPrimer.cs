using System;
using Pelrifen.Exploration;
using System.Collections.Generic;


namespace Pelrifen.ModelBasedTesting
{
    /// <summary>
    /// Holds the set of specification states still consistent with the observed trace, and turns
    /// each new observed action into a verdict.
    /// </summary>
    public abstract class AbstractIocoPrimer<TModelState, TPrimerState> : IPrimer where TModelState : struct, IState<TModelState>
    {
        //--- reference to PelriFen-Exploration engine ---
        protected IExplorer<TModelState> explorer;

        //--- box enclosing all reacheble states of the system under tets ---
        protected List<TPrimerState> states;

        //--- helper methods ---

        public AbstractIocoPrimer(IExplorer<TModelState> explorer)
        {
            this.explorer = explorer;
            states = new List<TPrimerState>();
        }

        public abstract List<Action> GetAvailableInputActions();

        public abstract List<Action> GetAvailableOutputActions();

        public abstract void Reset();

        // computes tau closure (i.e. expands current state set with all states reachable by following 0 or more transitions with action 'tau', and removes all non-final states)
        protected abstract void ExpandToTauClosure();

        // checks for all states in 'states' if they are sender points
        // computes post(state, 't') for all sender points
        // post('sendpoint', t) is empty if 't' is not available
        // the set of all states obtained for all sender points is assigned to 'states'
        protected abstract void EvolveSystemWithOutput(Action action);

        // computes post(state, 't') for all states in 'states'
        // post(state, t) is empty if 't' is not available or not sender state
        // the set of all states obtained for all states in 'states' is assigned to 'states'
        protected abstract void EvolveSystemWithInput(Action action);

        /// <summary>
        /// Returns None while some specification state still matches the trace. Only an empty state
        /// set after an action gives a final verdict.
        /// </summary>
        public virtual Tuple<TestVerdict, ExhibitionResult> EvolveSystemWith(Action action)
        {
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

            // An empty set after an input means the specification does not constrain this input,
            // so the run passes. An empty set after an output means no specification state allows
            // it, so the run fails.
            if (states.Count == 0)
            {
                switch (action.IoType)
                {
                    // If input is not enabled, then iut is input, enabling all behaviours.
                    case IoType.Input:
                        return new Tuple<TestVerdict, ExhibitionResult>(TestVerdict.Pass, ExhibitionResult.None);
                    case IoType.Output:
                        return new Tuple<TestVerdict, ExhibitionResult>(TestVerdict.Fail, ExhibitionResult.None);
                    default:
                        throw new ArgumentException("Can not evolve system with an action being neither of IoType.Input nor .Output.");
                }
            }

            // The closure runs only when some states remain, so an empty set is never expanded.
            ExpandToTauClosure();

            return new Tuple<TestVerdict, ExhibitionResult>(TestVerdict.None, ExhibitionResult.None);
        }
    }
}
