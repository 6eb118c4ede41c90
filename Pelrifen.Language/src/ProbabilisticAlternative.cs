/*
 * Represents a syntax node that pairs one action call with a non-empty array of weighted
 * alternatives, each carrying a weight expression, assignments and a follow-up behaviour. Children
 * yields the action and then every alternative's behaviour, while ChildExpressions yields each
 * weight followed by both sides of each of its assignments. RefineEdgeLabels merges the labels of
 * all children into this node's set. Equals and the syntax hash treat the alternatives as an
 * unordered bag, and the Accept methods hand the node to the transformer overload for this type.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Language;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class ProbabilisticAlternative : Construct
	{
		public ProbabilisticAlternative(ActionCall a, WeightedAlternative[] weightedAlternatives,
		                                ILocation location)
			: base(location)
		{
			if(a == null)throw new ArgumentNullException("a");
			if(weightedAlternatives == null)throw new ArgumentNullException("weightedAlternatives");
			// An empty alternative array is rejected with an ArgumentException, so at least one
			// alternative always exists.
			if(weightedAlternatives.Length == 0) throw new ArgumentException(null, "weightedAlternatives");
			
			this.action = a;
			this.weightedAlternatives = weightedAlternatives;
		}
		
		public override IEnumerable<Construct> Children {
			get {
				yield return this.Action;
				foreach(var child in weightedAlternatives)
					yield return child.Behaviour;
			}
		}
		
		public override IEnumerable<Expression> ChildExpressions {
			get {
				foreach(var wa in weightedAlternatives) {
					yield return wa.Weight;
					
					foreach(var assgn in wa.Assignments) {
						yield return assgn.Left;
						yield return assgn.Right;
					}
				}
			}
		}
		
		public ActionCall Action {
			get { return action; }
		}
		
		public WeightedAlternative[] WeightedAlternatives {
			get { return weightedAlternatives; }
		}
		
		#region core pelrifen IAlphabetRefinable
		public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
		{
			bool hasBeenInitialized = edgeLabels != null;

			if(edgeLabels == null)
				edgeLabels = new HashSet<PelrifenEdgeLabel>();
			
			bool r = false;

			// The child is refined before the initialization flag is tested, so every child is
			// refined on every call. On the first call its labels are merged even if it reports no
			// change, and the method then returns true.
			if(action.RefineEdgeLabels(visitedProcesses) || !hasBeenInitialized) {
				edgeLabels.UnionWith(action.EdgeLabels);
				r = true;
			}
			
			foreach(var wa in weightedAlternatives) {
				if(wa.Behaviour.RefineEdgeLabels(visitedProcesses) || !hasBeenInitialized) {
					edgeLabels.UnionWith(wa.Behaviour.EdgeLabels);
					r = true;
				}
			}
			
			return r;
		}
		#endregion
		
		public override bool Equals(Construct element)
		{
			if(element == this)
				return true;
			if(element == null || element.GetHashCode() != this.GetHashCode())
				return false;

			ProbabilisticAlternative other = element as ProbabilisticAlternative;
			
			return other != null && action.Equals(other.action) &&
				Equality.UnsequencedEquals(weightedAlternatives, other.weightedAlternatives);
		}
		
		protected override int GetSyntaxHashCodeValue ()
		{
			int h1 = GetType().GetHashCode(),
				h2 = action.GetHashCode(),
				h3 = Hashing.GetHashCodeUnorderedBag(weightedAlternatives);
			return Hashing.CombineHashCodes(h1, h2, h3);
		}
		
		private readonly ActionCall action;
		private readonly WeightedAlternative[] weightedAlternatives;
		
		#region Overrides of object
		
		public override string ToString()
		{
			return "palt";
		}
		
		#endregion
		
		#region pelrifen.core.language.ILanguageElement
		protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
		{
			return transformer.Traverse(this);
		}
		
		protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
		{
			return transformer.Transform(this);
		}
		#endregion
	}
}
