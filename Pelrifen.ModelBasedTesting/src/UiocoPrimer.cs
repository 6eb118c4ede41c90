/*
 * Tracks the model states the system may be in and derives the allowed actions from them: an input
 * must be accepted by every state, while an output may come from any state. An input moves every
 * state at once, and if some state cannot take it, the tracked states are emptied.
 */
using System;
using System.Collections.Generic;
using Pelrifen.ModelBasedTesting;
using Pelrifen.Exploration;

namespace Pelrifen.ModelBasedTesting
{
    public class UiocoPrimer<T> : AbstractSynchronousIocoPrimer<T> where T : struct, IState<T>
    {

        public UiocoPrimer(IExplorer<T> explorer) : base(explorer) { }

        /// <summary>
        /// Seeds the set with the first state's inputs, then intersects it with each later state's;
        /// states allowing {a, b} and {b} give {b}, and no states give an empty list.
        /// </summary>
        public override List<Action> GetAvailableInputActions()
        {
            HashSet<Action> allActions = new HashSet<Action>();
            bool firstPass = true;
            foreach (T state in states)
            {
                Action[] actions = explorer.GetInputActions(state);
                if (firstPass)
                {
                    Utilities.AddAll(allActions, actions);
                    firstPass = false;
                }
                else
                {
                    allActions.IntersectWith(actions);
                }
            }

            return new List<Action>(allActions);
        }

        public override List<Action> GetAvailableOutputActions()
        {
            HashSet<Action> allActions = new HashSet<Action>();
            foreach (T state in states)
            {
                Action[] actions = explorer.GetOutputActions(state);
                Utilities.AddAll(allActions, actions);
                // A state with neither outputs nor internal moves can only stay quiet, so it adds
                // Quiescence to the offered outputs.
                if (actions.Length == 0 && explorer.GetInternalActions(state).Length == 0)
                {
                    allActions.Add(new Quiescence());
                }
            }

            return new List<Action>(allActions);
        }

        protected override void EvolveSystemWithInput(Action action)
        {
            if (action.IoType != IoType.Input) throw new ArgumentException("EvolveSystemWithInput(...) may only be called with an Transition with IoType.Input.");
            HashSet<T> allStates = new HashSet<T>();
            foreach (T state in states)
            {
                T[] newStates = explorer.GetTargetStates(state, action);
                Utilities.AddAll(allStates, newStates);
                // If we get from one state to NONE, we immidiately need to abort the action.
                if (newStates.Length == 0)
                {
                    // Targets already gathered are discarded, and leaving no states makes later
                    // input queries return nothing.
                    states.Clear();
                    return;
                }
            }
            states.Clear();
            Utilities.AddAll(states, allStates);
        }
    }
}
