/*
 * Represents repetition over a non-empty array of alternative behaviours, which are its children.
 * It differs from a plain choice by removing the break action from its edge labels after every
 * refinement pass. A break inside the body therefore does not appear in the loop's own labels or
 * alphabet. Equality and hashing treat the alternatives as an unordered collection.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class Loop : Construct
    {
        private readonly Construct[] alternatives;

        public Loop(Construct[] alternatives, ILocation location)
            : base(location)
        {
            if (alternatives == null)
            {
                throw new System.ArgumentNullException(nameof(alternatives));
            }

            if (alternatives.Length == 0)
            {
                throw new System.ArgumentException();
            }

            this.alternatives = alternatives;
        }

        public override IEnumerable<Construct> Children
        {
            get
            {
                return this.alternatives;
            }
        }

        public Construct[] Alternatives
        {
            get
            {
                return this.alternatives;
            }
        }

        public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
        {
            // The base may merge break back in from a child on any pass, so the removal follows
            // every refinement, not only the first. Children with labels {a, break} give the loop
            // {a}. The returned flag still reflects only the base merge.
            bool changed = base.RefineEdgeLabels(visitedProcesses);

            // Removing break action from set of actions
            edgeLabels.Remove(ActionSymbol.BreakAction);

            return changed;
        }

        /// <summary>
        /// Assignments of all alternatives are concatenated in array order.
        /// </summary>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
            => this.alternatives.SelectMany(alt => alt.GetAssignments(index));

        public override string ToString()
        {
            return "do";
        }

        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
        {
            return transformer.Transform(this);
        }

        public override bool Equals(Construct element)
        {
            if (element == this)
            {
                return true;
            }

            if (element == null || element.GetHashCode() != this.GetHashCode())
            {
                return false;
            }

            if (element is Loop l)
            {
                // The order of the alternatives is ignored, matching the unordered-bag hash below.
                return Equality.UnsequencedEquals(l.alternatives, this.alternatives);
            }

            return false;
        }

        protected override int GetSyntaxHashCodeValue()
        {
            int typeHash = this.GetType().GetHashCode();
            int childHash =
                Hashing.GetHashCodeUnorderedBag(this.alternatives);

            return Hashing.CombineHashCodes(
                typeHash, childHash);
        }
    }
}
