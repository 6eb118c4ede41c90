/*
 * Represents the sequential composition of two behaviours, kept right-nested so that First is
 * never itself a Sequence. Children yields First and then Next, and both the assignments and the
 * name come from First alone.
 */
using System;
using System.Collections.Generic;
using Pelrifen.Language;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class Sequence : Construct
	{
		#region pelrifen.core.language.Construct
		
		public Sequence(Construct first, Construct next, ILocation location) : base(location)
		{
			if(first == null)	throw new ArgumentNullException("first");
			if(next == null)	throw new ArgumentNullException("next");
			
			// A left operand that is already a sequence is reshaped: (a;b);c becomes a;(b;c), with
			// the inner node spanning the merged locations of b and c. The recursive constructor
			// call repeats this if b is itself a sequence.
			Sequence sequence = first as Sequence;
			if(sequence != null)
			{
				this.first = sequence.first;
				this.next = new Sequence(sequence.next, next, sequence.next.Location.Merge(next.Location));
			}
			else
			{
				this.first = first;
				this.next = next;
			}
		}
		
		public override IEnumerable<Construct> Children {
			get {
				yield return First;
				yield return Next;
			}
		}
		
		public Construct First { get { return first; } }
		public Construct Next	{ get { return next; } }
		
		public override IEnumerable<Assignment> GetAssignments(int index = 0) {
			// Only First's assignments are returned; Next contributes none here.
			return first.GetAssignments(index);
		}
		
		#region Overrides of object
		
		public override string ToString()
		{
			return ";";
		}
		
		public override string GetName(){
			return first.GetName();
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
		
		private readonly Construct first;
		private readonly Construct next;
		#endregion
	}
}
