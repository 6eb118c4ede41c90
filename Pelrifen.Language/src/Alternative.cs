using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	/// <summary>
	/// Represents an alternative behaviour: ALT{P1, …, Pn}. For simplicity, the construct is realized as much as possible by means of decomposition rules: ALT{P1, P2} = CHOICE{P1, P2}, ALT{P1, P2, P3, …} = CHOICE{P1, ALT{P2, P3, …}}
	/// </summary>
	public sealed class Alternative : Construct
	{
		/// <summary>
		/// Stores the operands of the alternative construct.
		/// </summary>
		private readonly Construct[] alternatives;
		/// <summary>
		/// Initializes a new instance of the <see cref="Alternative"/> class.
		/// </summary>
		/// <param name="alternatives">The operands contained within the Alternative construct</param>
		public Alternative(Construct[] alternatives, ILocation location)
			: base(location)
		{
			// The operand array is stored without copying, so changes the caller later makes to it
			// show through this node.
			if (alternatives == null)
				throw new ArgumentNullException("alternatives");
			// At least one operand is required; a single operand is allowed.
			if (alternatives.Length == 0)
				throw new ArgumentException();
			this.alternatives = alternatives;
		}

		/// <summary>
		/// Optimizes the construction of the alternative construct.
		/// </summary>
		/// <param name="behaviour">The left part of the alternative.</param>
		public Alternative(Construct behaviour, ILocation location)
			: base(location)
		{
			if (behaviour == null)
				throw new ArgumentNullException("behaviour");
			// If the operand is already an Alternative, its operand array is shared rather than
			// wrapped, so ALT{ALT{P, Q}} becomes ALT{P, Q}.
			Alternative alt = behaviour as Alternative;
			if (alt == null)
				this.alternatives = new Construct[] { behaviour };
			else
				this.alternatives = alt.alternatives;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Alternative"/> class.
		/// </summary>
		/// <param name="behaviour">The left operand.</param>
		/// <param name="alternative">The right operand.</param>
		public Alternative(Construct behaviour, Construct alternative, ILocation location)
			: base(location)
		{
			if (behaviour == null)
				throw new ArgumentNullException("behaviour");
			if (alternative == null)
				throw new ArgumentNullException("alternative");

			// Alternatives on either side are flattened into one array. For example, a left
			// Alternative of 2 operands and a plain right operand give 3 slots: left operands at 0
			// and 1, right operand at 2.
			var left = behaviour as Alternative;
			int leftCount = left != null ? left.alternatives.Length : 1;
			var right = alternative as Alternative;
			int rightCount = right != null ? right.alternatives.Length : 1;

			alternatives = new Construct[leftCount + rightCount];
			if (left == null)
				alternatives[0] = behaviour;
			else
				Array.Copy(left.alternatives, alternatives, leftCount);

			if (right == null)
				alternatives[leftCount] = alternative;
			else
				Array.Copy(right.alternatives, 0, alternatives, leftCount, rightCount);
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
		/// Gets the alternatives.
		/// </summary>
		/// <value>The alternatives.</value>
		public Construct[] Alternatives
		{
			get { return alternatives; }
		}

		/// <summary>
		/// Assignments of all operands are concatenated in operand order, all with the same index.
		/// </summary>
		public override IEnumerable<Assignment> GetAssignments(int index = 0)
		{
			return alternatives.SelectMany(alt => alt.GetAssignments(index));
		}

		public override string ToString()
		{
			return "alt";
		}

		/// <summary>
		/// Joins the non-null operand names with ", ". The result is null when no operand has a
		/// name.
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
			// Equal constructs must have equal hash codes, so a hash mismatch rejects cheaply
			// before the operand comparison.
			if (element == null || element.GetHashCode() != GetHashCode())
				return false;

			var other = element as Alternative;
			// Operand order is ignored here, matching the order-insensitive hash below.
			return other != null && Equality.UnsequencedEquals(other.alternatives, alternatives);
		}

		protected override int GetSyntaxHashCodeValue()
		{
			int prefix = GetType().GetHashCode();
			// Uses an unordered bag hash so that reordered operands hash alike, as Equals
			// requires.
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
