/*
 * Models a loop over one or more alternative behaviours held in an array. The alternatives act as
 * an unordered bag: equality uses an unsequenced comparison and the hash combines the type hash
 * with an unordered-bag hash, so reordering the operands changes neither. Its edge labels are the
 * union of those of its alternatives minus the break action. Assignments and names are gathered
 * from every alternative in array order.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using System.Linq;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	public sealed class Loop : Construct
	{
		/// <summary>
		/// The operands of the loop construct.
		/// </summary>
		private readonly Construct[] alternatives;
		/// <summary>
		/// Initializes a new instance of the <see cref="Loop"/> class.
		/// </summary>
		/// <param name="alternatives">The operands contained within the loop construct</param>
		public Loop(Construct[] alternatives, ILocation location)
			: base(location)
		{
			if (alternatives == null)
				throw new ArgumentNullException("alternatives");
			if (alternatives.Length == 0)
				throw new ArgumentException(null, nameof(alternatives));
			this.alternatives = alternatives;
		}

		/// <summary>
		/// Gets the children.
		/// </summary>
		/// <value>The children.</value>
		public override IEnumerable<Construct> Children
		{
			get { return alternatives; }
		}

		/// <summary>
		/// Gets the loop alternatives.
		/// </summary>
		/// <value>The alternatives.</value>
		public Construct[] Alternatives
		{
			get { return alternatives; }
		}

		public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
		{
			bool foundNewActions = base.RefineEdgeLabels(visitedProcesses);
			// The base step can copy the break action in again from a child on any pass, so it is
			// removed every time; this keeps break out of the labels that enclosing constructs
			// inherit from the loop.
			edgeLabels.Remove(ActionSymbol.BreakAction);
			return foundNewActions;
		}

		public override IEnumerable<Assignment> GetAssignments(int index = 0)
		{
			return alternatives.SelectMany(alt => alt.GetAssignments(index));
		}

		public override string ToString()
		{
			return "do";
		}

		/// <summary>
		/// Joins the non-null names of the alternatives with ", ": names A, null, B give "A, B",
		/// and if every alternative returns null the result is null.
		/// </summary>
		public override string GetName()
		{
			string result = null;
			foreach (var child in alternatives) {
				var childName = child.GetName();
				if (childName != null) {
					if (result == null)
						result = childName;
					else
						result += ", " + childName;
				}
			}
			return result;
		}

		public override bool Equals(Construct element)
		{
			if (element == this)
				return true;
			if (element == null || element.GetHashCode() != GetHashCode())
				return false;

			var loopBehaviour = element as Loop;
			return loopBehaviour != null && Equality.UnsequencedEquals(loopBehaviour.alternatives, alternatives);
		}

		protected override int GetSyntaxHashCodeValue()
		{
			int prefix = GetType().GetHashCode();
			int constructsHash = Hashing.GetHashCodeUnorderedBag(this.alternatives);
			
			return Hashing.CombineHashCodes(prefix, constructsHash);
		}

		protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
		{
			return transformer.Traverse(this);
		}

		protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
		{
			return transformer.Transform(this);
		}
	}
}
