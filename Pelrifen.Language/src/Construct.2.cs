/*
 * Base class for syntax-tree nodes. It holds the source location, a lazily computed set of edge
 * labels and a lazily cached structural hash code. Subclasses describe their structure through
 * Children and ChildExpressions, and the default edge-label refinement, equality and hashing walk
 * those two sequences in order. Edge labels are computed by calling RefineEdgeLabels repeatedly
 * from the node being read until no child reports a change. Hash codes are computed once and
 * reused, so a node's structure must not change after its hash is first read. AcceptTraverse and
 * AcceptTransform dispatch to the SyntaxTransformer overload for the concrete type.
 */
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Language
{
    public abstract class Construct
      : IEquatable<Construct>, ISourceElement, IPelrifenFormattable, IExpressionContainer
    {
        /// <summary>
        /// Filled by RefineEdgeLabels. Subclasses such as Loop also remove entries from it after
        /// refining.
        /// </summary>
        protected readonly HashSet<PelrifenEdgeLabel> edgeLabels;
        protected bool isEdgeLabelsComputed;

        private readonly ILocation location;

        /// <summary>
        /// Multiplier in the default hash fold, also used by subclasses such as Parallel.
        /// </summary>
        protected const int Prime = 31;
        private bool hashCodesComputed;
        private int hashCode;

        protected internal abstract Construct AcceptTraverse(SyntaxTransformer transformer);
        protected internal abstract Construct AcceptTransform(SyntaxTransformer transformer);

        protected Construct(ILocation location)
        {
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            this.location = location;
            this.edgeLabels = new HashSet<PelrifenEdgeLabel>();
        }

        public virtual IEnumerable<Construct> Children
        {
            get { return Enumerable.Empty<Construct>(); }
        }

        public virtual IEnumerable<Expression> ChildExpressions
        {
            get { return Enumerable.Empty<Expression>(); }
        }

        /// <summary>
        /// A lazy pre-order walk: this node comes first, then each child's descendants depth-first
        /// in Children order.
        /// </summary>
        public IEnumerable<Construct> Descendants
        {
            get
            {
                return (new[] { this }).Concat(
                    this.Children.SelectMany(child => child.Descendants));
            }
        }

        public ILocation Location
        {
            get { return this.location; }
        }

        public IEnumerable<PelrifenEdgeLabel> Alphabet
        {
            // Labels with SyncMode.Internal are excluded. Parallel intersects two of these sets to
            // derive its default synchronisation alphabet.
            get { return this.EdgeLabels.Where(act => act.SyncMode != SyncMode.Internal); }
        }

        public IEnumerable<PelrifenEdgeLabel> EdgeLabels
        {
            get
            {
                if (!this.isEdgeLabelsComputed)
                {
                    this.ComputeEdgeLabels();
                }

                return this.edgeLabels;
            }
        }

        public IEnumerable<ExceptionSymbol> Exceptions => this.EdgeLabels.OfType<ExceptionSymbol>();

        /// <summary>
        /// Each pass starts with a fresh stack and runs until a pass reports no refinement. For a
        /// node with two leaf children, pass one merges both children's labels and returns true
        /// because the node was not yet computed; pass two finds no child change and returns false,
        /// which ends the loop.
        /// </summary>
        private void ComputeEdgeLabels()
        {
            // Iterating refinement until fixpoint is reached:
            while (this.RefineEdgeLabels(new Stack<ProcessSymbol>()))
            {
            }
        }

        public virtual bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
        {
            bool wasComputed = this.isEdgeLabelsComputed;
            // The flag is set before the children are visited. Any re-entrant call or EdgeLabels
            // read during this pass therefore treats this node as computed and gets the labels
            // gathered so far.
            this.isEdgeLabelsComputed = true;

            bool hasBeenRefined = false;
            foreach (Construct child in this.Children)
            {
                // On the first pass every child's labels are merged regardless; afterwards only
                // children that report a change are merged again. A node with no children returns
                // false, so a leaf finishes in one pass.
                if (child.RefineEdgeLabels(visitedProcesses) || !wasComputed)
                {
                    hasBeenRefined = true;
                    this.edgeLabels.UnionWith(child.EdgeLabels);
                }
            }

            return hasBeenRefined;
        }

        public virtual IEnumerable<Assignment> GetAssignments(int index = 0)
            => Assignments.None;

        public override bool Equals(object obj)
        {
            return this.Equals(obj as Construct);
        }

        public virtual bool Equals(Construct element)
        {
            if (element == this)
            {
                return true;
            }

            // Unequal hash codes rule out equality before the more expensive structural
            // comparison.
            if (element == null || element.GetHashCode() != this.GetHashCode())
            {
                return false;
            }

            // Two nodes are equal only if they have the same concrete type, pairwise-equal
            // children and pairwise-equal child expressions, all in the same order.
            return this.GetType().Equals(element.GetType()) &&
                   this.Children.SequenceEqual(element.Children) &&
                   this.ChildExpressions.SequenceEqual(element.ChildExpressions);
        }

        public override int GetHashCode()
        {
            // Computed once and cached. Edge labels are not part of the hash, so refining them
            // later does not invalidate it.
            if (!this.hashCodesComputed)
            {
                this.ComputeHashCodes();
            }

            return this.hashCode;
        }

        private void ComputeHashCodes()
        {
            this.hashCode = this.GetSyntaxHashCodeValue();

            this.hashCodesComputed = true;
        }

        protected virtual int GetSyntaxHashCodeValue()
        {
            // Folds the type, then the children, then the expressions, in order. For one child
            // with hash c and no expressions the result is (8967 + 31·t)·31 + c, where t is the
            // type's hash.
            int hash = 8967 + Prime * this.GetType().GetHashCode();

            foreach (Construct child in this.Children)
            {
                hash = Prime * hash + child.GetHashCode();
            }

            foreach (Expression expression in this.ChildExpressions)
            {
                hash = Prime * hash + expression.GetHashCode();
            }

            return hash;
        }

        public IExpressionContainer TransformExpressions(Func<Expression, Expression> transformExpression)
            => ConstructExpressionTransformation.TransformExpressions(this, transformExpression);

        string IPelrifenFormattable.Format()
            => Format(null, null);

        string IPelrifenFormattable.Format(UniqueNameSet names)
            => Format(null, names);

        public string Format(PelrifenFormatter formatter = null, UniqueNameSet names = null)
        {
            // Without a formatter, the shared PelrifenFormatter.Instance is used; names may stay
            // null.
            if (formatter == null)
                formatter = PelrifenFormatter.Instance;
            var sb = new System.Text.StringBuilder();
            formatter.Format(this, new StringBuilderTextStream(sb), names);
            return sb.ToString();
        }
    }
}
