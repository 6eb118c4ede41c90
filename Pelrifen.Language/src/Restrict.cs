/*
 * Wraps a behaviour with parallel arrays of edge labels and sync roles, one role per label, and
 * otherwise defers assignments and naming to that behaviour. Equals and the hash both ignore the
 * order of the label-role pairs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class Restrict : Construct
	{
		public Restrict(Construct behaviour, PelrifenEdgeLabel[] labels, SyncRole[] syncRoles, ILocation location)
			: base(location)
		{
			if(behaviour == null)	throw new ArgumentNullException("behaviour");
			if(labels == null)		throw new ArgumentNullException("labels");
			if(syncRoles == null)	throw new ArgumentNullException("syncRoles");
			// Labels and roles must have equal length because the role at index i belongs to the
			// label at index i.
			if(labels.Length != syncRoles.Length)	throw new ArgumentException();
			
			this.behaviour = behaviour;
			this.labels = labels;
			this.syncRoles = syncRoles;
		}
		
		public override IEnumerable<Construct> Children {
			get { yield return Behaviour; }
		}
		
		public Construct Behaviour {
			get { return behaviour; }
		}
		
		public PelrifenEdgeLabel[] Labels 	{ get { return labels; } }
		public SyncRole[] Roles 		{ get { return syncRoles; } }

		public override IEnumerable<Assignment> GetAssignments(int index = 0) {
			return behaviour.GetAssignments(index);
		}
		
		public override string ToString()
		{
			return "restrict";
		}
		
		public override string GetName(){
			return behaviour.GetName();
		}
		
		public override bool Equals(Construct element)
		{
			if(element == this)
				return true;
			if(element == null || element.GetHashCode() != this.GetHashCode())
				return false;
			
			Restrict other = element as Restrict;
			// Labels are zipped with their roles by index, and the two sets of pairs are compared
			// without regard to order.
			return other != null && other.behaviour.Equals(behaviour) &&
				Equality.UnsequencedEquals(other.labels.Select((l, i) => Pair.Create(l, other.syncRoles[i])),
				                           labels.Select((l, i) => Pair.Create(l, syncRoles[i])));
		}
		
		protected override int GetSyntaxHashCodeValue ()
		{
			// Labels and roles are each summed, so their order does not affect the hash,
			// consistent with the unordered comparison in Equals. The running sum is multiplied by
			// Prime before the roles are added.
			int h = 752789969;
			h += behaviour.GetHashCode();
			foreach(PelrifenEdgeLabel label in labels)	h+= label.GetHashCode();
			h *= Prime;
			foreach(SyncRole role in syncRoles)	h += role.GetHashCode();
			return h;
		}

		private readonly Construct behaviour;
		private readonly PelrifenEdgeLabel[] labels;
		private readonly SyncRole[] syncRoles;
		
		#region pelrifen.core.ILanguageElement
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
