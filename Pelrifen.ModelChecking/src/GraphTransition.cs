/*
 * Represents one choice out of a state as a list of branches kept sorted by GraphBranch ordering.
 * GraphState sets the owning state when the transition is added. Being enumerable with an Add
 * method lets a transition be built with a collection initializer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.ModelChecking
{
    internal sealed class GraphTransition : IEnumerable<GraphBranch>
    {
        public GraphState State { get; internal set; }
        public List<GraphBranch> Branches { get; }

        public GraphTransition(int capacity = 1)
        {
            Branches = new List<GraphBranch>(capacity);
        }

        /// <summary>
        /// BinarySearch returns the index of a match or the complement of the insertion point. A
        /// match, meaning the same target and probability, has the new probability summed in, so
        /// 0.2 plus 0.2 gives 0.4. Otherwise the branch is inserted at ~index, which keeps the list
        /// sorted.
        /// </summary>
        public void Add(GraphBranch branch)
        {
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

        /// <summary>
        /// Compares branch lists element by element in order, so it depends on the sorted order
        /// that Add maintains. The hash combines the branches in that same order.
        /// </summary>
        public static readonly IEqualityComparer<GraphTransition> BranchingEquality = new GraphTransitionBranchingEquality();
        private sealed class GraphTransitionBranchingEquality : IEqualityComparer<GraphTransition>
        {
            public bool Equals(GraphTransition x, GraphTransition y)
            {
                if (ReferenceEquals(x, y))
                {
                    return true;
                }
                if (x == null || y == null)
                {
                    return false;
                }

                return x.Branches.SequenceEqual(y.Branches);
            }

            public int GetHashCode(GraphTransition obj)
            {
                var hash = 236887691;
                foreach (var branch in obj.Branches)
                {
                    hash = hash * 37 + branch.GetHashCode();
                }
                return hash;
            }
        }

        public IEnumerator<GraphBranch> GetEnumerator() => Branches.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Branches.GetEnumerator();
    }
}
