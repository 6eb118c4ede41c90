/*
 * Plays the system side of a test by walking the explorer's model at random. It keeps the current
 * model state and at most one pending observed action between calls. SendInput either takes a
 * random output or applies the given input, and records what happened. ReceiveAction hands that
 * record back; if there is none, it picks a random output reachable through internal steps, or
 * Quiescence when there is none. After each move, the state drifts to a random member of its
 * internal-step closure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Exploration;

namespace Pelrifen.ModelBasedTesting {
    public class SimulatorAdapter<T> : IAdapter  where T : struct, IState<T> {
        private IExplorer<T> explorer;
        private IPrimer primer;

        private T state;
        private Action lastInteraction;

        private Random rng;

        public string AdapterName
        {
            get { return "Simulator"; }
        }

        public SimulatorAdapter(IExplorer<T> explorer) {
            this.explorer = explorer;
            // The Random is unseeded, so separate runs take different paths.
            rng = new Random();
            Reset();
        }

        public void Reset() {
            state = explorer.GetInitialState();
            lastInteraction = null;
            RandomlyEvolveSystemInternal();
        }

        public void Shutdown() { 
            return; // Required interface method
        }

        public void Stop() {
            return; // Required interface method
        }

        public void SendInput(Action input) {
            Transition<T>[] transitions = explorer.GetOutputTransitions(state);
            // Generate an ouput if there is one and a random output if this happens to be the case.
            if (rng.Next(2) == 1 && transitions.Length != 0) {
                // When outputs exist, about half the calls ignore the given input and take a
                // random output instead.
                var tran = transitions[rng.Next(transitions.Length)];
                this.RandomlyEvolveSystemAfterOutput(tran);
                this.lastInteraction = tran.Action;
            }
            // Either feed the input and take at new random output or if there is no output send a input.
            else {
                this.RandomlyEvolveSystemAfterInput(input);
                this.lastInteraction = input;
            }
        }

        public Action ReceiveAction() {
            // A pending action from SendInput is returned once and then cleared, so the next call
            // evolves the system again.
            if(lastInteraction == null) {
                RandomlyEvolveSystem();
            }
            Action result = lastInteraction;
            lastInteraction = null;
            return result;
        }

        private void RandomlyEvolveSystemAfterOutput(Transition<T> output) {
            state = output.TargetState;
            RandomlyEvolveSystemInternal();
        }

        private void RandomlyEvolveSystemAfterInput(Action input) {
            T[] states = explorer.GetTargetStates(state, input);
            // An input that is not enabled leaves the state unchanged before the internal drift.
            if (states.Length != 0) {
                state = states[rng.Next(states.Length)];
            }
            RandomlyEvolveSystemInternal();
        }

        private void RandomlyEvolveSystem() {
            List<T> tauClosure = GenerateTauClosure();
            List<Transition<T>> outputTrans = new List<Transition<T>>();
            foreach(T tauState in tauClosure) {
                outputTrans.AddAll(explorer.GetOutputTransitions(tauState));
            }
            if (outputTrans.Count() > 0) {
                Transition<T> output = outputTrans[rng.Next(outputTrans.Count())];
                state = output.TargetState;
                RandomlyEvolveSystemInternal();
                lastInteraction = output.Action;
            }
            else {
                // No output is reachable from the closure, so the simulator reports Quiescence and
                // stays in a random closure state.
                state = tauClosure[rng.Next(tauClosure.Count())];
                lastInteraction = new Quiescence();
            }
        }

        private void RandomlyEvolveSystemInternal() {
            List<T> tauClosure = GenerateTauClosure();
            // The closure always contains the current state, so its Count is at least one and Next
            // gets a valid bound.
            state = tauClosure[rng.Next(tauClosure.Count())];
        }

        private List<T> GenerateTauClosure() {
            Queue<T> queue = new Queue<T>();
            queue.Enqueue(state);
            HashSet<T> result = new HashSet<T>();
            // Breadth-first over internal transitions; a state can be queued twice before its
            // first visit, but the result set keeps it only once.
            while(queue.Count()>0) {
                T elem = queue.Dequeue();
                result.Add(elem);
                foreach (Transition<T> trans in explorer.GetInternalTransitions(elem)) {
                    T newElem = trans.TargetState;
                    if (!result.Contains(newElem)) {
                        queue.Enqueue(newElem);
                    }
                }
            }
            return result.ToList();
        }
    }
}
