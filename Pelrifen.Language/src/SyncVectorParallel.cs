/*
 * Composes several behaviours in parallel, with sync vectors that each hold one label entry per
 * behaviour. Children and assignments follow the order of the behaviours, and the name joins the
 * behaviours' names. Equals and the hash treat the behaviours as an ordered list and the sync
 * vectors as an unordered collection.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class SyncVectorParallel : Construct
	{
		private readonly Construct[] behaviours;
		private readonly PelrifenSyncVector[] syncVectors;
		
		public SyncVectorParallel(Construct[] behaviours, PelrifenSyncVector[] syncVectors, ILocation location)
			: base(location)
		{
			if(behaviours == null)		throw new ArgumentNullException("behaviours");
			if(syncVectors == null)		throw new ArgumentNullException("syncVectors");
			// Each vector must have exactly as many labels as there are behaviours; for three
			// behaviours, every vector's Labels has length three.
			if(syncVectors.Any(sv => sv.Labels.Length != behaviours.Length))
				throw new ArgumentException();
			
			this.behaviours = behaviours;
			this.syncVectors = syncVectors;
		}
		
		public override IEnumerable<Construct> Children {
			get { return this.behaviours; }
		}
		
		public Construct[] Behaviours {
			get { return behaviours; }
		}
		
		public PelrifenSyncVector[] SyncVectors {
			get { return syncVectors; }
		}
		
		public override IEnumerable<Assignment> GetAssignments(int index = 0) {
			// The assignments of all behaviours are concatenated in array order, each call getting
			// the same index.
			return behaviours.SelectMany(beh => beh.GetAssignments(index));
		}
		
		#region Overrides of object
		
		public override string ToString()
		{
			return "|sv|";
		}
		
		public override string GetName(){
			// Behaviours with a null name are skipped. For names P, null and Q the result is P, Q,
			// and it stays null when no behaviour has a name.
			string name = null;
			foreach(Construct c in behaviours)
			{
				string partName = c.GetName();
				if(partName != null)
				{
					if(name == null)
						name = partName;
					else
						name += ", " + partName;
				}
			}
			return name;
		}
		
		public override bool Equals(Construct element)
		{
			if(element == this) return true;
			if(element == null || this.GetHashCode() != element.GetHashCode()) return false;
			
			var other = element as SyncVectorParallel;
			return other != null && this.behaviours.SequenceEqual(other.behaviours) &&
				Equality.UnsequencedEquals(other.syncVectors, this.syncVectors);
		}
		
		protected override int GetSyntaxHashCodeValue ()
		{
			int h = 752789969;
			
			// Behaviours are folded in order with Prime, while sync vectors are simply summed,
			// matching the ordered and unordered comparisons in Equals.
			foreach(Construct child in this.behaviours)	h = h * Prime + child.GetHashCode();
			foreach(PelrifenSyncVector s in this.syncVectors) h += s.GetHashCode();
			
			return h;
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
