using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	/// <summary>
	/// Represents the auxiliary do construct, i.e. behaviour that is repeateadly executed after termination. Does not occur in the syntax, but it is used as placeholder for constructs that immediately entail AuxDo steps.
	/// </summary>
	public sealed class AuxDo : Construct
	{
		/// <summary>
		/// Stores the (defaulting) operand.
		/// </summary>
		private readonly Construct behaviour;
		/// <summary>
		/// Stores the (restarting) operand.
		/// </summary>
		private readonly Loop loopBehaviour;
		/// <summary>
		/// Initializes a new instance of the <see cref="AuxDo"/> class.
		/// </summary>
		/// <param name="behaviour">The (defaulting) operand.</param>
		/// <param name="loopBehaviour">The (restarting) operand.</param>
		public AuxDo(Construct behaviour, Loop loopBehaviour, ILocation location)
			: base(location)
		{
			if (behaviour == null)
				throw new ArgumentNullException("behaviour");
			if (loopBehaviour == null)
				throw new ArgumentNullException("loopBehaviour");
			this.behaviour = behaviour;
			this.loopBehaviour = loopBehaviour;
		}

		/// <summary>
		/// Gets the children.
		/// </summary>
		/// <value>The children.</value>
		public override IEnumerable<Construct> Children
		{
			// Both operands are children, so edge labels, base equality and the hash cover the
			// loop operand too. Base equality compares them in this order.
			get { yield return behaviour; yield return loopBehaviour; }
		}

		/// <summary>
		/// Gets the (defaulting) operand.
		/// </summary>
		/// <value>The behaviour.</value>
		public Construct Behaviour
		{
			get { return behaviour; }
		}

		public Loop LoopBehaviour
		{
			get { return loopBehaviour; }
		}

		public override string ToString()
		{
			return "auxdo";
		}

		public override string GetName()
		{
			// The name comes only from the defaulting operand; the loop operand does not
			// contribute.
			return behaviour.GetName();
		}

		public override IEnumerable<Assignment> GetAssignments(int index = 0)
		{
			// Only the defaulting operand's assignments are reported.
			return behaviour.GetAssignments(index);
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
