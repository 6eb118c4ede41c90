using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents a sequence.
    /// </summary>
    public sealed class Sequence : Construct
    {
        /// <summary>
        /// The construct executed first.
        /// </summary>
        private readonly Construct first;
        /// <summary>
        /// The construct executed next.
        /// </summary>
        private readonly Construct next;


        /// <summary>
        /// Create a sequence.
        /// </summary>
        /// <param name="first">The construct executed first.</param>
        /// <param name="next">The construct executed next.</param>
        /// <param name="location">The location of the construct.</param>
        public Sequence(Construct first, Construct next, ILocation location)
          : base(location)
        {
            if (first == null) throw new ArgumentNullException(nameof(first));
            if (next == null) throw new ArgumentNullException(nameof(next));

            // Nested sequences are right-associated: (a; b); c becomes a; (b; c), so First is
            // never itself a Sequence.
            if (first is Sequence)
            {
                this.first = ((Sequence)first).first;
                // The new inner sequence spans from the old second part to the appended part, so
                // its location is the merge of those two.
                this.next = new Sequence(((Sequence)first).next, next, ((Sequence)first).next.Location.Merge(next.Location));
            }
            else
            { 
                this.first = first;
                this.next = next;
            }
        }


        /// <summary>
        /// The child constructs of the construct.
        /// </summary>
        public override IEnumerable<Construct> Children
        {
            get
            {
                yield return first;
                yield return next;
            }
        }


        /// <summary>
        /// The construct executed first.
        /// </summary>
        public Construct First
        {
            get { return first; }
        }

        /// <summary>
        /// The construct executed next.
        /// </summary>
        public Construct Next
        {
            get { return next; }
        }

        /// <summary>
        /// Gets the sequential assignments performed in the construct as an expression. If there are multiple assignment, it is an e-assignment.
        /// </summary>
        /// <param name="index">The index of the general assignment parts, needed when e-assignments are assigned.</param>
        /// <returns>The assignments as an expression.</returns>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            // Only the first construct's assignments are initial; those of the next part happen
            // after the first completes.
            return first.GetAssignments(index);
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            // ToString shows only the separator, not the two parts.
            return ";";
        }


        /// <summary>
        /// Accept a construct visitor to traverse the construct tree.
        /// </summary>
        /// <param name="transformer">The transformer to accept.</param>
        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Accept a transformer to transform the construct tree.
        /// </summary>
        /// <param name="transformer">The transformer to accept.</param>
        protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
