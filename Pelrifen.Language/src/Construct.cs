using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

namespace Pelrifen.Language
{
	/// <summary>
	/// Base class for all Process Algebra statements.
	/// </summary>
	public abstract class Construct : IEquatable<Construct>, ISourceElement, IPelrifenFormattable, IExpressionContainer
	{
		/// <summary>
		/// Null means not yet computed. The set is created on the first RefineEdgeLabels pass and
		/// only grows afterwards.
		/// </summary>
		protected HashSet<PelrifenEdgeLabel> edgeLabels = null;
		private readonly ILocation location;

		protected const int Prime = 31;

		protected Construct(ILocation location)
		{
			if (location == null)
				throw new ArgumentNullException("location");
			this.location = location;
		}

		/// <summary>
		/// Returns the syntactic children of this construct.
		/// </summary>
		/// <value>The set of children.</value>
		public virtual IEnumerable<Construct> Children
		{
			get { return Enumerable.Empty<Construct>(); }
		}

		public virtual IEnumerable<Expression> ChildExpressions
		{
			get { return Enumerable.Empty<Expression>(); }
		}

		/// <summary>
		/// Gets a construct and all syntatic children of that construct.
		/// </summary>
		/// <value>All constructs.</value>
		public IEnumerable<Construct> Descendants
		{
			// Pre-order: this construct first, then each child's descendants in Children order.
			get { return new Construct[] { this }.Concat(Children.SelectMany(child => child.Descendants)); }
		}

		/// <summary>
		/// Gets the source location of the construct.
		/// </summary>
		/// <value>The location.</value>
		public ILocation Location
		{
			get { return location; }
		}

		/// <summary>
		/// Gets the alphabet of action labels of a process construct; that is, all (non-internal) action labels that occur in the construct are included.
		/// </summary>
		/// <value>The alphabet.</value>
		public IEnumerable<PelrifenEdgeLabel> Alphabet
		{
			// Internal labels are filtered out, so the alphabet is a subset of EdgeLabels.
			get { return this.EdgeLabels.Where(act => act.SyncMode != SyncMode.None); }
		}

		/// <summary>
		/// Gets the set of edge labels of this construct.
		/// </summary>
		/// <value>The action labels.</value>
		public IEnumerable<PelrifenEdgeLabel> EdgeLabels
		{
			get
			{
				// Computed on first access and cached. Later reads never recompute, so the
				// children must not change afterwards.
				if (edgeLabels == null)
					ComputeEdgeLabels();
				return edgeLabels;
			}
		}

		/// <summary>
		/// Gets the set of exceptions being thrown within this construct.
		/// </summary>
		/// <value>The exceptions.</value>
		public IEnumerable<ExceptionSymbol> Exceptions
		{
			get { return this.EdgeLabels.OfType<ExceptionSymbol>(); }
		}

		/// <summary>
		/// Computes the edge labels of this construct. It refines the edge label sets of subconstructs until a fixed-point is reached.
		/// </summary>
		private void ComputeEdgeLabels()
		{
			// Compute edge label sets of all subterms.
			// However, we might encounter recursion in the definition of processes and must therefore determine whether a fixed-point has been reached.
			// Since sets only grow, we can stop whenever two successive computations yield the same sets.
			while (this.RefineEdgeLabels(new Stack<ProcessSymbol>()))
				;
		}

		/// <summary>
		/// Refines the edge label sets of this construct.
		/// </summary>
		/// <param name="visitedProcesses">List of processes that already have been visited during this refinement step.</param>
		/// <returns><c>true</c> if the algorithm could determine further action labels; otherwise <c>false</c>.</returns>
		public virtual bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
		{
			// False on the first pass over this node. In that pass, every child's labels are
			// unioned even if the child reports no growth. A node with children therefore reports
			// true on its first pass; a leaf reports false and keeps an empty set.
			bool isRefined = this.edgeLabels != null;

			if (this.edgeLabels == null)
				this.edgeLabels = new HashSet<PelrifenEdgeLabel>();

			bool foundNewActions = false;
			foreach (var child in this.Children)
				if (child.RefineEdgeLabels(visitedProcesses) || !isRefined) {
					foundNewActions = true;
					this.edgeLabels.UnionWith(child.EdgeLabels);
				}

			return foundNewActions;
		}

		/// <summary>
		/// Gets the variable assignments of the construct.
		/// </summary>
		/// <value>The assignments.</value>
		public virtual IEnumerable<Assignment> GetAssignments(int index = 0)
		{
			// Leaf constructs contribute no assignments.
			return Array.Empty<Assignment>();
		}

		/// <summary>
		/// Gets the name of the construct.
		/// </summary>
		/// <returns>May return <c>null</c> for constructs without a name.</returns>
		public virtual string GetName()
		{
			return null;
		}

		public override bool Equals(object obj)
		{
			return this.Equals(obj as Construct);
		}

		/// <summary>
		/// Whether this construct and an other object are equal or not. Equality in this case means being interchangeable in usage (because of that, location is also considered) and is determined by applying a comparison based on syntax heavily relying on recursion. Clients may use the Equals method defined by the Object class.
		/// </summary>
		/// <param name="element">Other element to compare with.</param>
		/// <returns><c>true</c> if the element is of the same type and it's children equals each other; otherwise <c>false</c>.</returns>
		public virtual bool Equals(Construct element)
		{
			// Test references in case both are actually equal
			if (element == this)
				return true;
			// Else test types, hashcodes and general structure
			if (element == null || element.GetHashCode() != this.GetHashCode())
				return false;
			// Children and expressions are compared in order, so constructs with reordered
			// operands differ unless a subclass overrides this.
			return this.GetType().Equals(element.GetType()) && this.Children.SequenceEqual(element.Children) && this.ChildExpressions.SequenceEqual(element.ChildExpressions);
		}

		/// <summary>
		/// The hash is computed once and then reused. This relies on the construct's children and
		/// expressions not changing after the first call.
		/// </summary>
		private bool hashCodesComputed = false;
		private int hashCode;

		public override int GetHashCode()
		{
			if (!this.hashCodesComputed)
				ComputeHashCodes();
			return hashCode;
		}

		private void ComputeHashCodes()
		{
			this.hashCode = GetSyntaxHashCodeValue();
			this.hashCodesComputed = true;
		}

		protected virtual int GetSyntaxHashCodeValue()
		{
			// For example, with one child, hash = 31 * (8967 + 31 * typeHash) + childHash.
			// Overflow wraps in the default unchecked context.
			int hashCode = 8967 + Prime * this.GetType().GetHashCode();
			// Use foreach-loops instead of LINQ expressions
			// in order to only enumerate once over children.
			foreach (var child in this.Children)
				hashCode = Prime * hashCode + child.GetHashCode();
			foreach (var expr in this.ChildExpressions)
				hashCode = Prime * hashCode + expr.GetHashCode();
			return hashCode;
		}

		protected internal abstract Construct AcceptTraverse(SyntaxTransformer transformer);

		protected internal abstract Construct AcceptTransform(SyntaxTransformer transformer);

		public IExpressionContainer TransformExpressions(Func<Expression, Expression> transformExpression)
		{
			return ConstructExpressionTransformation.TransformExpressions(this, transformExpression);
		}

		string IPelrifenFormattable.Format() { return this.Format(null, null); }
		string IPelrifenFormattable.Format(UniqueNameSet names) { return this.Format(null, names); }

		public string Format(PelrifenFormatter formatter = null, UniqueNameSet names = null)
		{
			// A null formatter falls back to the shared instance.
			formatter ??= PelrifenFormatter.Instance;
			var builder = new System.Text.StringBuilder();
			formatter.Format(this, new StringBuilderTextStream(builder), names);
			return builder.ToString();
		}
	}
}
