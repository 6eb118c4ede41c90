/*
 * Holds the mutable state of one simulation run: two state buffers, the state predicates, the
 * evaluator states, the run length, and the states gathered for cycle detection. The two buffers
 * alternate, so a step writes NextState and Jump makes it the current State. Clone gives an
 * independent copy, except that the cycle zone tuples are shared.
 */
using Pelrifen.Exploration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Pelrifen.Simulation
{
    internal class RunState<T> where T : struct, IState<T>
    {
        private T state1;
        private T state2;
        /// <summary>
        /// Selects which buffer is State; NextState is always the other one.
        /// </summary>
        private bool useState1;

        public StatePredicates sp;

        public bool IsDone;
        public PropertyRunEvaluatorState[] propertyEvaluatorStates;
        public int currentRunLength;

        public OrderedSet<T> cycleStates;
        public Queue<Tuple<T, DifferenceBoundMatrix>> cycleStateZones;

        public RunState()
        {
            cycleStates = new OrderedSet<T>();
            cycleStateZones = new Queue<Tuple<T, DifferenceBoundMatrix>>();
        }

        protected RunState(RunState<T> other)
        {
            other.state1.CopyTo(out state1);
            other.state2.CopyTo(out state2);

            useState1 = other.useState1;

            sp = other.sp;

            IsDone = other.IsDone;

            propertyEvaluatorStates = new PropertyRunEvaluatorState[other.propertyEvaluatorStates.Length];
            for (var i = 0; i < propertyEvaluatorStates.Length; i++)
            {
                propertyEvaluatorStates[i] = other.propertyEvaluatorStates[i].Clone();
            }

            currentRunLength = other.currentRunLength;

            cycleStates = new OrderedSet<T>();
            foreach (var cycleState in other.cycleStates) cycleStates.AddLast(cycleState);
            // The queue is new, but its tuple entries are the same objects as in other.
            cycleStateZones = new Queue<Tuple<T, DifferenceBoundMatrix>>(other.cycleStateZones);
        }

        /// <summary>
        /// Virtual so that subclasses with extra fields can return a copy of their own type.
        /// </summary>
        public virtual RunState<T> Clone()
        {
            return new RunState<T>(this);
        }

        public ref T State
        {
            get
            {
                // Returned by reference, so callers write into the buffer directly.
                return ref useState1 ? ref state1 : ref state2;
            }
        }

        public ref T NextState
        {
            get
            {
                return ref useState1 ? ref state2 : ref state1;
            }
        }

        public virtual void Jump()
        {
            // The current buffer is reset to default before the flip, so after the swap NextState
            // starts out as default and the freshly written state becomes current.
            State = default;
            useState1 = !useState1;
        }
    }
}
