using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents a try-catch construct.
    /// </summary>
    public sealed class TryCatch : Construct
    {
        /// <summary>
        /// The behaviour to run in a try state.
        /// </summary>
        private readonly Construct behaviour;
        /// <summary>
        /// The exceptions caught.
        /// </summary>
        private readonly ExceptionSymbol[] caughtExceptions;
        /// <summary>
        /// The blocks executed upon catching an exception.
        /// </summary>
        private readonly Construct[] catchBlocks;


        /// <summary>
        /// Create a try-catch construct.
        /// </summary>
        /// <param name="behaviour">The behaviour to run in a try state.</param>
        /// <param name="caughtExceptions">The exceptions caught.</param>
        /// <param name="catchBlocks">The blocks executed upon catching an exception.</param>
        /// <param name="location">The location of the construct.</param>
        public TryCatch(Construct behaviour, ExceptionSymbol[] caughtExceptions, Construct[] catchBlocks, ILocation location)
          : base(location)
        {
            if (behaviour == null) throw new ArgumentNullException(nameof(behaviour));
            if (caughtExceptions == null) throw new ArgumentNullException(nameof(caughtExceptions));
            if (catchBlocks == null) throw new ArgumentNullException(nameof(catchBlocks));

            this.behaviour = behaviour;
            this.caughtExceptions = caughtExceptions;
            this.catchBlocks = catchBlocks;
        }


        /// <summary>
        /// The child constructs of the construct.
        /// </summary>
        public override IEnumerable<Construct> Children
        {
            get
            {
                yield return behaviour;
                foreach (var c in catchBlocks)
                    yield return c;
            }
        }


        /// <summary>
        /// The behaviour to run in a try state.
        /// </summary>
        public Construct Behaviour
        {
            get { return behaviour; }
        }

        /// <summary>
        /// The exceptions caught.
        /// </summary>
        public ExceptionSymbol[] CaughtExceptions
        {
            get { return caughtExceptions; }
        }

        /// <summary>
        /// The blocks executed upon catching an exception.
        /// </summary>
        public Construct[] CatchBlocks
        {
            get { return catchBlocks; }
        }


        /// <summary>
        /// Compute all edge labels.
        /// </summary>
        /// <param name="visitedProcesses">The processes visited to compute the edge labels so far. This is needed to track recursion.</param>
        /// <returns>True if the set of edge labels has changed, false otherwise.</returns>
        public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
        {
            var oldIEL = isEdgeLabelsComputed;

            isEdgeLabelsComputed = true;
            bool changed = false;

            if (behaviour.RefineEdgeLabels(visitedProcesses) || !oldIEL)
            {
                var sym = new HashSet<PelrifenEdgeLabel>();
                sym.UnionWith(behaviour.EdgeLabels);
                // Exceptions caught here are removed from the try part's labels; those raised in
                // catch blocks are added unfiltered below.
                sym.ExceptWith(caughtExceptions);

                edgeLabels.UnionWith(sym);
                // The change flag is set whenever the filtered set is non-empty, even if every
                // label was already present.
                changed |= sym.Count() != 0;
            }

            foreach (var cb in catchBlocks)
            {
                // Each catch block is refined on every call; on the first visit its labels are
                // collected even if it reports no change.
                if (cb.RefineEdgeLabels(visitedProcesses) || !oldIEL)
                {
                    edgeLabels.UnionWith(cb.EdgeLabels);
                    changed |= (cb.EdgeLabels.Count() > 0);
                }
            }

            return changed;
        }


        /// <summary>
        /// Gets the sequential assignments performed in the construct as an expression. If there are multiple assignment, it is an e-assignment.
        /// </summary>
        /// <param name="index">The index of the general assignment parts, needed when e-assignments are assigned.</param>
        /// <returns>The assignments as an expression.</returns>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            // Only the try behaviour runs initially, so catch blocks contribute no initial
            // assignments.
            return behaviour.GetAssignments(index);
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            return "try-catch";
        }


        /// <summary>
        /// Returns true if the two elements are syntactically equal.
        /// </summary>
        /// <param name="element">The element to compare to.</param>
        public override bool Equals(Construct element)
        {
            if (element == (object)this)
                return true;

            if (element == null || element.GetHashCode() != GetHashCode())
                return false;

            var other = element as TryCatch;
            // Exceptions and their catch blocks are compared as unordered pairs, so clause order
            // does not affect equality.
            return other != null && other.behaviour.Equals(behaviour) && Equality.UnsequencedEquals(other.caughtExceptions.PairWith(other.catchBlocks), caughtExceptions.PairWith(catchBlocks));
        }


        /// <summary>
        /// Get the syntactic hash code value.
        /// </summary>
        protected override int GetSyntaxHashCodeValue()
        {
            unchecked
            {
                int hash1 = this.GetType().GetHashCode(); // Different hash ensures that different subclasses can differ syntactically.
                int hash2 = behaviour.GetHashCode();
                // An unordered bag hash matches the order-independent pair comparison in Equals.
                int hash3 = Hashing.GetHashCodeUnorderedBag(caughtExceptions.PairWith(catchBlocks));
                return Hashing.CombineHashCodes(hash1, hash2, hash3);
            }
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
