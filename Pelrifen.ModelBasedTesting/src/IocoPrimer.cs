/*
 * Keeps the set of model states the system may be in, held in the inherited states collection, and
 * derives from it which inputs may be sent and which outputs are allowed. Both kinds of action are
 * unions over all current states. Quiescence counts as allowed wherever a state has neither output
 * nor internal actions. Sending an input replaces the set with every successor of every current
 * state under that input.
 */
using Pelrifen.Exploration;
using System;
using System.Collections.Generic;

namespace Pelrifen.ModelBasedTesting {
    public class IocoPrimer<T> : AbstractSynchronousIocoPrimer<T> where T : struct, IState<T> {
        public IocoPrimer (IExplorer<T> explorer) : base(explorer) {

        }

        public override List<Action> GetAvailableInputActions() {
            HashSet<Action> inputActions = new HashSet<Action>();
            foreach (T state in states) {
                inputActions.AddAll(explorer.GetInputActions(state));
            }
            return new List<Action>(inputActions);
        }

        public override List<Action> GetAvailableOutputActions() {
            HashSet<Action> outputActions = new HashSet<Action>();
            foreach (T state in states) {
                Action[] actions = explorer.GetOutputActions(state);
                outputActions.AddAll(actions);
                // A state that has internal actions can still move silently, so it does not add
                // Quiescence even if it has no outputs.
                if (actions.Length == 0 && explorer.GetInternalActions(state).Length == 0) {
                    outputActions.Add(new Quiescence());
                }
            }
            return new List<Action>(outputActions);
        }

        protected override void EvolveSystemWithInput(Action action) {
            if (action.IoType != IoType.Input) {
                throw new ArgumentException("EvolveSystemWithInput(...) may only be called with a Transition with IoType.Input.");
            }
            HashSet<T> newSystemStates = new HashSet<T>();
            foreach (T state in states) {
                newSystemStates.AddAll(explorer.GetTargetStates(state, action));
            }
            // If no current state accepts the input, the set ends up empty.
            states.Clear();
            states.AddAll(newSystemStates);
        }
    }
}
