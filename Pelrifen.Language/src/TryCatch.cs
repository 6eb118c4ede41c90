using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    /// <summary>
    /// This class represents a try-catch construct in the TTS-Language syntax tree. The construct allows the programmer
    /// to catch exceptions in processes and declare behaviour using catch blocks in case exceptions are thrown.
    /// </summary>
    public sealed class TryCatch : Construct
    {
        /// <summary>
        /// The behaviour where should be checked for exceptions.
        /// </summary>
        private readonly Construct behaviour;

        /// <summary>
        /// The exceptions should be caught in this construct. All other exceptions will propagate to upper layers.
        /// </summary>
        /// <remarks>
        /// The length of this array must be equal to the length of the catchBlocks array.
        /// </remarks>
        private readonly ExceptionSymbol[] caughtExceptions;

        /// <summary>
        /// The behaviours that should be executed if an exception is thrown.
        /// These behaviours may themselves contain try-catches to indicate hierarchies in behaviour.
        /// </summary>
        /// <remarks>
        /// The length of this array must be equal to the length of the caughtExceptions array.
        /// </remarks>
        private readonly Construct[] catchBlocks;

        /// <summary>
        /// Initialises a new instance of TryCatch.
        /// </summary>
        /// <param name="behaviour">The behaviour where should be checked for exceptions.</param>
        /// <param name="caughtExceptions">The exceptions should be caught in this construct. All other exceptions will propagate to upper layers.</param>
        /// <param name="catchBlocks">The behaviours that should be executed if an exception is thrown. These behaviours may themselves contain try-catches to indicate hierarchies in behaviour.</param>
        /// <param name="location">The input location that a construct corresponds to.</param>
        public TryCatch(Construct behaviour, ExceptionSymbol[] caughtExceptions, Construct[] catchBlocks, ILocation location) : base(location)
        {
            // All three arguments are required. The arrays may be empty, in which case nothing is
            // caught and the behaviour is the only child.
            if(behaviour == null)
            {
                throw new ArgumentNullException(nameof(behaviour));
            }

            if(caughtExceptions == null)
            {
                throw new ArgumentNullException(nameof(caughtExceptions));
            }

            if(catchBlocks == null)
            {
                throw new ArgumentNullException(nameof(catchBlocks));
            }

            // The arrays are stored as given and read pairwise by index: caughtExceptions[i] is
            // handled by catchBlocks[i], so both must keep the same length and order.
            this.behaviour = behaviour;
            this.caughtExceptions = caughtExceptions;
            this.catchBlocks = catchBlocks;
        }

        #region Properties

        /// <summary>
        /// Enumerable of child Construct. In case of a TryCatch, this means that we need to check the behaviour
        /// and all catchBlock.
        /// </summary>
        public override IEnumerable<Construct> Children
        {
            get
            {
                // The protected behaviour comes first, followed by the catch blocks in array
                // order.
                yield return behaviour;
                foreach(Construct catchBlock in catchBlocks)
                {
                    yield return catchBlock;
                }
            }
        }

        /// <summary>
        /// Returns the Behaviour that is represented by this try-catch.
        /// </summary>
        public Construct Behaviour
        {
            get { return behaviour; }
        }

        /// <summary>
        /// Returns the ExceptionSymbols that are caught by this try-catch.
        /// </summary>
        /// <remarks>
        /// The length of this array is equal to the length of CatchBlocks.
        /// </remarks>
        public ExceptionSymbol[] CaughtExceptions
        {
            get { return caughtExceptions; }
        }

        /// <summary>
        /// Returns the behaviours that are executed when an exception is caught.
        /// </summary>
        /// <remarks>
        /// The length of this array is equal to the length of CaughtExceptions.
        /// </remarks>
        public Construct[] CatchBlocks
        {
            get { return catchBlocks; }
        }

        /// <summary>
        /// Refines the edge labels on the Behaviour and all CatchBlocks.
        /// </summary>
        /// <param name="visitedProcesses">The processes that have already been visited.</param>
        /// <returns>True if the edge labels were modified.</returns>
        public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
        {
            // On the first call edgeLabels is still null. The first flag forces the children's
            // labels to be merged even if a child reports no change.
            bool first = edgeLabels == null;
            if(edgeLabels == null)
            {
                edgeLabels = new HashSet<PelrifenEdgeLabel>();
            }

            bool modified = false;
            
            // The child call sits left of "|| first" so it always runs. If the operands were
            // swapped, short-circuiting would skip refining the behaviour on the first call.
            if(behaviour.RefineEdgeLabels(visitedProcesses) || first)
            {
                HashSet<PelrifenEdgeLabel> labels = new HashSet<PelrifenEdgeLabel>();
                labels.UnionWith(behaviour.EdgeLabels);
                // Caught exceptions do not escape this node. For example, behaviour labels {a, e1,
                // e2} with e1 caught add {a, e2}.
                labels.ExceptWith(caughtExceptions);
                edgeLabels.UnionWith(labels);
                // modified is set whenever a non-empty set is merged, even if every label was
                // already present in edgeLabels.
                modified |= labels.Count != 0;
            }

            foreach(Construct catchBlock in catchBlocks)
            {
                // Catch block labels are merged unfiltered, so exceptions raised inside a handler
                // propagate outward. Every block is refined, and no result stops the loop.
                if(catchBlock.RefineEdgeLabels(visitedProcesses) || first)
                {
                    edgeLabels.UnionWith(catchBlock.EdgeLabels);
                    modified |= catchBlock.EdgeLabels.Any();
                }
            }
            return modified;

        }

        /// <summary>
        /// Get all assignments in the behaviour that is represented by this construct.
        /// </summary>
        /// <param name="index">Index of the current assignment.</param>
        /// <returns>Enumerable of assignments in behaviour.</returns>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            // Only the protected behaviour contributes assignments; catch blocks are not searched.
            return behaviour.GetAssignments(index);
        }

        /// <summary>
        /// String representation of this constrct.
        /// </summary>
        /// <returns>A string representing this construct.</returns>
        public override string ToString()
        {
            return "try-catch";
        }

        /// <summary>
        /// Name of the behaviour.
        /// </summary>
        /// <returns>Name of the construct that is refined by this construct.</returns>
        public override string GetName()
        {
            // The node takes the name of its protected behaviour.
            return behaviour.GetName();
        }

        /// <summary>
        /// Uses the given construct to check if another construct is equal
        /// to this construct.
        /// </summary>
        /// <param name="element">A construct to compare to this instance.</param>
        /// <returns>True if the other construct equal to this one instance, false if they are not equal.</returns>
        public override bool Equals(Construct element)
        {
            if(ReferenceEquals(element, this))
            {
                return true;
            }

            // Unequal hash codes rule out equality cheaply before the deep comparison.
            if(element == null || element.GetHashCode() != GetHashCode())
            {
                return false;
            }

            TryCatch other = element as TryCatch;
            // Exceptions and blocks are compared as an unordered collection of (exception, block)
            // pairs, so reordering the catch clauses keeps two nodes equal.
            return other != null &&
                other.behaviour.Equals(behaviour) &&
                ArrayExtensions.PairWith(other.caughtExceptions, other.catchBlocks).UnsequencedEquals(
                    ArrayExtensions.PairWith(caughtExceptions, catchBlocks));
        }

        /// <summary>
        /// Used to compute a hash code that depends on the syntactic
        /// content of this object.
        /// </summary>
        /// <returns>A hash code that depends on the syntactic content of
        /// this object.</returns>
        protected override int GetSyntaxHashCodeValue()
        {
            // The type hash separates this node from other node kinds with similar content.
            int thisHashCode = this.GetType().GetHashCode();
            int behaviourHashCode = behaviour.GetHashCode();
            // The pairs are hashed as an unordered bag to agree with the unordered pair comparison
            // in Equals.
            int catchBlocksHashCode = ArrayExtensions.PairWith(caughtExceptions, catchBlocks).GetHashCodeUnorderedBag();
            return Hashing.CombineHashCodes(thisHashCode, behaviourHashCode, catchBlocksHashCode);
        }

        /// <summary>
        /// Always accepts the given visitor.
        /// </summary>
        /// <param name="transformer">The visitor to accept. May not be null.</param>
        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
        {
            // Double dispatch: this call resolves to the transformer's TryCatch overload.
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Always accepts the given visitor.
        /// </summary>
        /// <param name="transformer">The visitor to accept. May not be null.</param>
        protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
        {
            return transformer.Transform(this);
        }

        #endregion

    }

}
