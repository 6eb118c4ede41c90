/*
 * Represents a choice among several behaviours, stored as a non-empty array of constructs. The
 * constructors that take one or two constructs flatten any Alternative operand into the new array,
 * so combining choices this way does not nest one Alternative directly inside another. Children,
 * GetAssignments and the base edge-label refinement walk the array in stored order. Equality and
 * hashing compare the alternatives without regard to their order.
 */
namespace Pelrifen.Language
{
    using Pelrifen.Expressions;
    using Pelrifen.Modularity;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public sealed class Alternative : Construct
    {
        /// <summary>
        /// Never null or empty after construction, and shared with the source Alternative when
        /// built by the single-construct constructor.
        /// </summary>
        private readonly Construct[] alternatives;

        public Alternative(Construct[] alternatives, ILocation location)
            : base(location)
        {
            if (alternatives == null)
            {
                throw new System.ArgumentNullException(nameof(alternatives));
            }

            // An empty choice is rejected, so every Alternative has at least one child.
            if (alternatives.Length == 0)
            {
                throw new ArgumentException();
            }

            this.alternatives = alternatives;
        }

        public Alternative(Construct behaviour, ILocation location)
            : base(location)
        {
            if (behaviour == null)
            {
                throw new ArgumentNullException(nameof(behaviour));
            }

            // Wrapping an existing Alternative reuses its array instead of nesting it, so the new
            // object and the old one hold the same array.
            if (behaviour is Alternative a)
            {
                this.alternatives = a.alternatives;
            }
            else
            {
                this.alternatives = new Construct[] { behaviour };
            }
        }

        public Alternative(Construct behaviour, Construct alternative, ILocation location)
            : base(location)
        {
            if (behaviour == null)
            {
                throw new ArgumentNullException(nameof(behaviour));
            }

            if (alternative == null)
            {
                throw new ArgumentNullException(nameof(alternative));
            }

            // An operand that is an Alternative counts as its own alternatives, and any other
            // operand counts as one. For example, a with 2 alternatives and a plain b give an
            // array of 3: a's two at indexes 0 and 1, and b at index 2.
            Alternative a = behaviour as Alternative;
            int numBehaviourAlternatives = a != null ? a.alternatives.Length : 1;

            Alternative b = alternative as Alternative;
            int numAltAlternatives = b != null ? b.alternatives.Length : 1;

            this.alternatives = new Construct[numBehaviourAlternatives + numAltAlternatives];

            if (a == null)
            {
                this.alternatives[0] = behaviour;
            }
            else
            {
                System.Array.Copy(a.alternatives, this.alternatives, numBehaviourAlternatives);
            }

            if (b == null)
            {
                this.alternatives[numBehaviourAlternatives] = alternative;
            }
            else
            {
                System.Array.Copy(b.alternatives, 0, this.alternatives, numBehaviourAlternatives, numAltAlternatives);
            }
        }

        public override IEnumerable<Construct> Children
        {
            get
            {
                // Returns the stored array itself, not a copy. The hash code is cached after first
                // use, so the array's contents are expected to stay unchanged.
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

        /// <summary>
        /// Concatenates the assignments of every alternative in array order, passing the same index
        /// to each.
        /// </summary>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
            => this.alternatives.SelectMany(alt => alt.GetAssignments(index));

        public override string ToString()
        {
            return "alt";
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

            // Unequal cached hash codes rule out equality early, before the element comparison
            // below.
            if (element == null || element.GetHashCode() != this.GetHashCode())
            {
                return false;
            }

            if (element is Alternative a)
            {
                // Uses Equality.UnsequencedEquals rather than the base class's ordered
                // SequenceEqual over children.
                return Equality.UnsequencedEquals(a.alternatives, this.alternatives);
            }

            return false;
        }

        protected override int GetSyntaxHashCodeValue()
        {
            // Uses Hashing.GetHashCodeUnorderedBag instead of the base class's ordered fold over
            // children, to match the UnsequencedEquals comparison in Equals.
            int typeHash = this.GetType().GetHashCode();
            int childHash =
                Hashing.GetHashCodeUnorderedBag(this.alternatives);

            return Hashing.CombineHashCodes(
                typeHash, childHash);
        }
    }
}
