/*
 * Holds the mutable per-run data of one simulation run. The two state buffers are used
 * alternately: State is the current state and NextState is the one being filled, and Jump swaps
 * their roles. The run also carries per-property evaluator states, the current run length and the
 * states and zones recorded for cycle handling. Clone produces an independent copy through the
 * protected copy constructor, which subclasses can reuse.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;

namespace Pelrifen.Simulation
{
    internal class RunState<T> where T : struct, IState<T>
    {
        private T state1;
        private T state2;
        /// <summary>
        /// Selects which field is current. State and NextState always refer to different fields.
        /// </summary>
        private bool useState1;

        public ref T State
        {
            get {
                if (useState1) return ref state1;
                else return ref state2;
            }
        }

        public ref T NextState
        {
            get
            {
                if (!useState1) return ref state1;
                else return ref state2;
            }
        }

        public StatePredicates sp;

        /// <summary>
        /// Clears the current buffer before flipping, so the buffer handed out as NextState after
        /// the flip starts from default. The one just filled as NextState becomes State.
        /// </summary>
        public virtual void Jump()
        {
            State = default;
            useState1 = !useState1;
        }

        public bool IsDone;

        public PropertyRunEvaluatorState[] propertyEvaluatorStates;

        public int currentRunLength;

        public OrderedSet<T> cycleStates;
        public Queue<Tuple<T, DifferenceBoundMatrix>> cycleStateZones;

        /// <summary>
        /// A new run starts with empty cycle collections. propertyEvaluatorStates stays null until
        /// assigned, and Clone needs it to be set.
        /// </summary>
        public RunState()
        {
            cycleStates = new OrderedSet<T>();
            cycleStateZones = new Queue<Tuple<T, DifferenceBoundMatrix>>();
        }

        /// <summary>
        /// States are duplicated through CopyTo and each evaluator state through Clone, so the copy
        /// can advance without touching the original. The cycle collections are new containers
        /// holding the same elements, so the DifferenceBoundMatrix objects in the zone queue are
        /// shared.
        /// </summary>
        protected RunState(RunState<T> other)
        {
            other.state1.CopyTo(out state1);
            other.state2.CopyTo(out state2);
            this.useState1 = other.useState1;

            this.sp = other.sp;

            this.IsDone = other.IsDone;

            this.propertyEvaluatorStates = new PropertyRunEvaluatorState[other.propertyEvaluatorStates.Length];
            for (int i = 0; i < this.propertyEvaluatorStates.Length; i++)
                this.propertyEvaluatorStates[i] = other.propertyEvaluatorStates[i].Clone();

            this.currentRunLength = other.currentRunLength;

            this.cycleStates = new OrderedSet<T>(other.cycleStates);
            this.cycleStateZones = new Queue<Tuple<T, DifferenceBoundMatrix>>(other.cycleStateZones);
        }

        /// <summary>
        /// Subclasses override this to return their own type through their own copy constructor.
        /// </summary>
        public virtual RunState<T> Clone()
        {
            return new RunState<T>(this);
        }
    }
}
