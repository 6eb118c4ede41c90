using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
namespace Pelrifen.Language
{
	/// <summary>
	/// The construct S::{A1, A2, …, An} extends the alphabet A of the behaviour within S::{A1, A2, …, An}.
	/// </summary>
	public sealed class Extend : Construct
	{
		/// <summary>
		/// The actions to be included in the alphabet of the inner behaviour.
		/// </summary>
		private readonly PelrifenEdgeLabel[] actions;
		/// <summary>
		/// The behaviour contained within the construct.
		/// </summary>
		private readonly Construct behaviour;
		/// <summary>
		/// Initializes a new instance of the <see cref="Extend"/> class.
		/// </summary>
		/// <param name="actions">The additional action labels of the behaviour.</param>
		/// <param name="behaviour">The behaviour to be extended.</param>
		public Extend(PelrifenEdgeLabel[] actions, Construct behaviour, ILocation location)
			: base(location)
		{
			if (actions == null)
				throw new ArgumentNullException("actions");
			if (behaviour == null)
				throw new ArgumentNullException("behaviour");
			this.actions = actions;
			this.behaviour = behaviour;
		}

		/// <summary>
		/// Gets the children.
		/// </summary>
		/// <value>The children.</value>
		public override IEnumerable<Construct> Children
		{
			get { yield return behaviour; }
		}

		/// <summary>
		/// Gets the additional actions.
		/// </summary>
		/// <value>The actions.</value>
		public PelrifenEdgeLabel[] Actions
		{
			get { return actions; }
		}

		/// <summary>
		/// Gets the behaviour.
		/// </summary>
		/// <value>The behaviour.</value>
		public Construct Behaviour
		{
			get { return behaviour; }
		}

		public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
		{
			bool isRefined = this.edgeLabels != null;

			if (this.edgeLabels == null)
				this.edgeLabels = new HashSet<PelrifenEdgeLabel>();

			// The first pass seeds the set with the extra actions and the behaviour's labels, and
			// reports true so the fixed-point loop runs again. Later passes only add labels from a
			// child that grew.
			if (!isRefined) {
				this.edgeLabels.UnionWith(this.actions);
				// The behaviour is refined before its labels are read, so its set exists when
				// unioned.
				this.behaviour.RefineEdgeLabels(visitedProcesses);
				this.edgeLabels.UnionWith(this.behaviour.EdgeLabels);
				return true;
			}
			return base.RefineEdgeLabels(visitedProcesses);
		}

		public override IEnumerable<Assignment> GetAssignments(int index = 0)
		{
			return behaviour.GetAssignments(index);
		}

		public override string ToString()
		{
			string actionsString = "";
			foreach (var action in actions)
				actionsString += ", " + action.Name;
			// Substring drops the leading ", ". For example, actions a and b build ", a, b", which
			// yields "extend {a, b}".
			return "extend {" + actionsString.Substring(2, actionsString.Length - 2) + "}";
		}

		public override string GetName()
		{
			return behaviour.GetName();
		}

		public override bool Equals(Construct element)
		{
			// Test references in case both are actually equal
			if (element == this)
				return true;
			// Else test types, hashcodes and general structure
			if (element == null || element.GetHashCode() != this.GetHashCode())
				return false;

			var actionSetConstruct = element as Extend;
			// Action order is ignored here, matching the unordered-set hash of the actions.
			return actionSetConstruct != null && actionSetConstruct.Behaviour.Equals(this.behaviour) && Equality.UnsequencedEquals(actionSetConstruct.actions, this.actions);
		}

		protected override int GetSyntaxHashCodeValue()
		{
			var actionsHashCode = Hashing.GetHashCodeUnorderedSet(this.actions);
			// The base part covers the type and the behaviour; the actions are mixed in on top.
			return Hashing.CombineHashCodes(base.GetSyntaxHashCodeValue(), actionsHashCode);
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
