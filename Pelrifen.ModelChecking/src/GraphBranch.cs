/*
 * A weighted edge of a transition: a probability and its target state. Two branches are equal only
 * when they share the target reference and the exact probability. Branches are ordered by target
 * index so that transitions can keep their branches sorted.
 */
using System;
using System.Linq;

namespace Pelrifen.ModelChecking
{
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
            return obj is GraphBranch branch && Equals(branch);
        }

        public bool Equals(GraphBranch other)
        {
            return Target == other.Target && Probability == other.Probability;
        }

        public override int GetHashCode()
        {
            var hash = ((Target.GetHashCode() * 49979693) + Probability.GetHashCode()) * 49979693;
            return hash;
        }

        /// <summary>
        /// Branches to the same target are ordered by probability, and all others by Index alone.
        /// GraphTransition.Add relies on this order for its binary search and sorted insertion.
        /// </summary>
        public int CompareTo(GraphBranch other)
        {
            if (Target == other.Target)
            {
                return Probability.CompareTo(other.Probability);
            }
            return Target.Index.CompareTo(other.Target.Index);
        }
    }
}
