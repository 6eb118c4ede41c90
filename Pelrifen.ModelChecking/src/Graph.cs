/*
 * Represents a Markov model as a mutable graph for state elimination. Each GraphState owns a set
 * of GraphTransitions, each transition is a sorted list of GraphBranch probability/target pairs,
 * and each state also keeps the set of transitions that have a branch into it. AddTransition,
 * RemoveTransition and ClearTransitions keep both directions consistent by updating the
 * transition's State back-reference and the incoming set of every branch target. Editing Branches
 * directly bypasses that bookkeeping.
 */
using Pelrifen.StateSpace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.ModelChecking
{
    #region Graph Repr.

    /// <summary>
    /// A priority-queue node, so that EliminateStates can order states by their elimination cost.
    /// </summary>
    internal sealed class GraphState : FastPriorityQueueNode
    {
        public readonly long Index;
        public readonly bool IsAvoid;
        public readonly bool IsTarget;
        /// <summary>
        /// Set by Convert's writing pass, so a state reached again through the queue is written
        /// only once.
        /// </summary>
        public bool IsDone;
        /// <summary>
        /// Stays -1 until Convert's counting pass gives the state its position in the output state
        /// space.
        /// </summary>
        public long NewIndex = -1;

        /// <summary>
        /// Compares transitions by reference, since GraphTransition overrides no equality. Trim
        /// sets it to null, and incoming updates are ignored from then on.
        /// </summary>
        private HashSet<GraphTransition> incomingTransitions = new HashSet<GraphTransition>();
        /// <summary>
        /// Uses BranchingEquality, so adding a transition whose branch list equals an existing one
        /// does nothing.
        /// </summary>
        private HashSet<GraphTransition> transitions = new HashSet<GraphTransition>(GraphTransition.BranchingEquality);

        public GraphState(long index, bool isAvoid, bool isTarget)
        {
            Index = index;
            IsAvoid = isAvoid;
            IsTarget = isTarget;
        }

        /// <summary>
        /// Drops the incoming set for good. EliminateState calls this once it has captured the
        /// state's predecessors.
        /// </summary>
        public void Trim()
        {
            incomingTransitions = null;
            transitions.TrimExcess();
        }

        /// <summary>
        /// Releases the outgoing set after Convert has written the state. Transitions is null
        /// afterwards.
        /// </summary>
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
        /// Only when the set accepts the transition does this set its owner and register it as
        /// incoming on each branch target. A duplicate by branches leaves both the passed
        /// transition and the graph unchanged.
        /// </summary>
        public void AddTransition(GraphTransition transition)
        {
            if (transitions.Add(transition))
            {
                transition.State = this;
                foreach (var b in transition.Branches)
                {
                    b.Target.AddIncomingTransition(transition);
                }
            }
        }

        /// <summary>
        /// Throws if no transition with equal branches is present. Otherwise it removes it,
        /// unregisters it from every target's incoming set and clears its owner.
        /// </summary>
        public void RemoveTransition(GraphTransition transition)
        {
            if (!transitions.Contains(transition))
            {
                throw new InvalidOperationException();
            }
            transitions.Remove(transition);
            foreach (var b in transition.Branches)
            {
                b.Target.RemoveIncomingTransition(transition);
            }
            transition.State = null;
        }

        /// <summary>
        /// Unregisters each outgoing transition from its targets and clears its owner before
        /// emptying the set, so no target keeps a stale incoming entry.
        /// </summary>
        public void ClearTransitions()
        {
            foreach (var t in transitions)
            {
                foreach (var b in t.Branches)
                {
                    b.Target.RemoveIncomingTransition(t);
                }
                t.State = null;
            }
            transitions.Clear();
        }
    }

    internal sealed class GraphTransition : IEnumerable<GraphBranch>
    {
        public GraphState State { get; internal set; }
        public List<GraphBranch> Branches { get; }

        /// <summary>
        /// Compares transitions by branch content rather than by identity. Because Add keeps branch
        /// lists sorted, equal contents compare equal whatever order they were added in.
        /// </summary>
        public static readonly IEqualityComparer<GraphTransition> BranchingEquality = new GraphTransitionBranchingEquality();

        private sealed class GraphTransitionBranchingEquality : IEqualityComparer<GraphTransition>
        {
            public bool Equals(GraphTransition x, GraphTransition y)
            {
                return ReferenceEquals(x, y) ||
                       (x != null && y != null && x.Branches.SequenceEqual(y.Branches));
            }

            public int GetHashCode(GraphTransition obj)
            {
                int result = 236887691;
                foreach (var b in obj.Branches)
                {
                    result = result * 37 + b.GetHashCode();
                }
                return result;
            }
        }

        /// <summary>
        /// The capacity only presizes the branch list.
        /// </summary>
        public GraphTransition(int capacity = 1)
        {
            Branches = new List<GraphBranch>(capacity);
        }

        // the major "problem" with the below method is the sort by target state index
        // because: if (other = Branches[index]) Property = something; does not work...
        public void Add(GraphBranch branch)
        {
            // A match needs the same target object and the same probability (see CompareTo), and
            // is merged by adding the probabilities. For example, (0.2, s) and (0.2, s) become
            // (0.4, s), while (0.2, s) and (0.3, s) stay two branches. On a miss, ~index is the
            // insertion point that keeps the list sorted.
            var index = Branches.BinarySearch(branch);
            if (index >= 0)
            {
                Branches[index] = new GraphBranch(Branches[index].Probability + branch.Probability, Branches[index].Target);
            }
            else
            {
                Branches.Insert(~index, branch);
            }
        }

        public IEnumerator<GraphBranch> GetEnumerator()
        {
            return Branches.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return Branches.GetEnumerator();
        }
    }

    internal struct GraphBranch : IEquatable<GraphBranch>, IComparable<GraphBranch>
    {
        public double Probability;
        public GraphState Target;

        public GraphBranch(double probability, GraphState target)
        {
            Probability = probability;
            Target = target;
        }

        public override bool Equals(object obj)
        {
            return obj is GraphBranch && Equals((GraphBranch)obj);
        }

        public bool Equals(GraphBranch other)
        {
            // Target is compared by reference.
            return Target == other.Target && Probability == other.Probability;
        }

        public override int GetHashCode()
        {
            return (Target.GetHashCode() * 49979693 + Probability.GetHashCode()) * 49979693;
        }

        public int CompareTo(GraphBranch other)
        {
            // Orders by target Index, and by probability when both branches have the same target
            // object.
            return Target == other.Target ? Probability.CompareTo(other.Probability) : Target.Index.CompareTo(other.Target.Index);
        }
    }
}
#endregion
