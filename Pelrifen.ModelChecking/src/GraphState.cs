/*
 * A graph node that tracks its outgoing transitions and also the transitions of other states that
 * branch into it. AddTransition, RemoveTransition and ClearTransitions keep both sides consistent.
 * The node also serves as a priority queue node during elimination. Trim drops the incoming set,
 * after which incoming updates are silently ignored, and Kill drops the outgoing set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.ModelChecking
{
    internal sealed class GraphState : FastPriorityQueueNode
    {
        public readonly long Index;
        public readonly bool IsAvoid;
        public readonly bool IsTarget;
        public bool IsDone;
        public long NewIndex = -1;
        /// <summary>
        /// Holds the transitions that have a branch into this state, compared by reference because
        /// GraphTransition does not override Equals.
        /// </summary>
        HashSet<GraphTransition> incomingTransitions = new HashSet<GraphTransition>();
        /// <summary>
        /// BranchingEquality makes two transitions with identical branch lists count as one, so
        /// adding a duplicate does nothing.
        /// </summary>
        HashSet<GraphTransition> transitions = new HashSet<GraphTransition>(GraphTransition.BranchingEquality);

        public GraphState(long index, bool isAvoid, bool isTarget)
        {
            Index = index;
            IsAvoid = isAvoid;
            IsTarget = isTarget;
        }

        /// <summary>
        /// After this, IncomingTransitions returns null and AddIncomingTransition and
        /// RemoveIncomingTransition do nothing.
        /// </summary>
        public void Trim()
        {
            incomingTransitions = null;
            transitions.TrimExcess();
        }

        public void Kill()
        {
            transitions = null;
        }

        public HashSet<GraphTransition> IncomingTransitions => incomingTransitions;

        internal void AddIncomingTransition(GraphTransition transition)
        {
            if (incomingTransitions != null)
            {
                incomingTransitions.Add(transition);
            }
        }

        internal void RemoveIncomingTransition(GraphTransition transition)
        {
            if (incomingTransitions != null)
            {
                incomingTransitions.Remove(transition);
            }
        }

        public HashSet<GraphTransition> Transitions => transitions;

        /// <summary>
        /// Only a newly added transition takes this state as its owner and is registered with its
        /// targets. A branch-equal duplicate is ignored entirely.
        /// </summary>
        public void AddTransition(GraphTransition transition)
        {
            if (transitions.Add(transition))
            {
                transition.State = this;
                foreach (var branch in transition.Branches)
                {
                    branch.Target.AddIncomingTransition(transition);
                }
            }
        }

        public void RemoveTransition(GraphTransition transition)
        {
            if (!transitions.Contains(transition))
            {
                throw new InvalidOperationException();
            }

            transitions.Remove(transition);
            foreach (var branch in transition.Branches)
            {
                branch.Target.RemoveIncomingTransition(transition);
            }
            transition.State = null;
        }

        public void ClearTransitions()
        {
            foreach (var transition in transitions)
            {
                foreach (var branch in transition.Branches)
                {
                    branch.Target.RemoveIncomingTransition(transition);
                }
                transition.State = null;
            }
            transitions.Clear();
        }
    }
}
