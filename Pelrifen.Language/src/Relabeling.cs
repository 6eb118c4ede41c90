/*
 * Represents a behaviour whose edge labels are renamed or hidden, kept as two parallel arrays of
 * source and target labels plus a lazily built dictionary between them. Each constructor rejects
 * relabeling the silent label. The explicit forms forbid turning actions into exceptions or
 * exceptions into actions, though an exception may be mapped to silent. RefineEdgeLabels pushes
 * the behaviour's labels through the map, Equals compares the maps, and the hash treats the label
 * pairs as an unordered set.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Pelrifen.Language;
using Pelrifen.Modularity;
using Pelrifen.Expressions;

namespace Pelrifen.Language
{
	public sealed class Relabeling : Construct
	{
		public Relabeling(PelrifenEdgeLabel[] srcLabels, Construct behaviour, ILocation location)
			: base(location)
		{
			if(srcLabels == null)  throw new ArgumentNullException("srcLabels");
			if(behaviour == null)  throw new ArgumentNullException("behaviour");
			if(srcLabels.Contains(PelrifenEdgeLabel.Silent)) {
				throw new ConsistencyException(location, "Relabeling: Cannot relabel the silent action.");
			}

			this.behaviour = behaviour;
			originalLabels = srcLabels;
			// With no targets given, every source label is mapped to the silent label, which hides
			// it.
			newLabels = new PelrifenEdgeLabel[srcLabels.Length];
			for(int i = 0; i < newLabels.Length; i++)
				newLabels[i] = PelrifenEdgeLabel.Silent;
		}
		
		public Relabeling(PelrifenEdgeLabel[] srcLabels, PelrifenEdgeLabel[] destLabels, Construct behaviour,
		                  ILocation location)
			: base(location)
		{
			if(srcLabels == null)			throw new ArgumentNullException("srcLabels");
			if(destLabels == null)			throw new ArgumentNullException("destLabels");
			if(behaviour == null)			throw new ArgumentNullException("behaviour");
			if(srcLabels.Length != destLabels.Length) {
				throw new ConsistencyException(location, "Relabeling: The numbers of old and new labels " +
				                              "must be equal.");
			}
			if(srcLabels.Contains(PelrifenEdgeLabel.Silent)) {
				throw new ConsistencyException(location, "Relabeling: Cannot relabel the silent action.");
			}

			for(int i = 0; i < srcLabels.Length; ++i)
			{
				// For example, an action mapped to an exception fails and an exception mapped to
				// an action fails, but an exception mapped to another exception or to silent
				// passes.
				if((!(srcLabels[i] is ExceptionSymbol) && destLabels[i] is ExceptionSymbol) ||
				   (srcLabels[i] is ExceptionSymbol && !(destLabels[i] is ExceptionSymbol) &&
				    destLabels[i] != PelrifenEdgeLabel.Silent)) {
					throw new ConsistencyException(location, "Relabeling: Cannot relabel actions to " +
					                              "exceptions and vice-versa.");
				}
			}
			
			this.behaviour = behaviour;
			originalLabels = srcLabels;
			newLabels = destLabels;
		}

		public Relabeling(IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> map, Construct behaviour,
		                  ILocation location)
			: base(location)
		{
			if(map == null)						throw new ArgumentNullException("map");
			if(behaviour == null)				throw new ArgumentNullException("behaviour");
			if(map.ContainsKey(PelrifenEdgeLabel.Silent)) {
				throw new ConsistencyException(location, "Relabeling: Cannot relabel the silent action.");
			}

			// The dictionary is copied into parallel arrays in its enumeration order and also kept
			// as the map, so GetMap does not rebuild it.
			var ol = new PelrifenEdgeLabel[map.Count];
			var dl = new PelrifenEdgeLabel[map.Count];
			int i = 0;
			
			foreach(var p in map)
			{
				if((!(p.Key is ExceptionSymbol) && p.Value is ExceptionSymbol) ||
				   (p.Key is ExceptionSymbol && !(p.Value is ExceptionSymbol) && p.Value != PelrifenEdgeLabel.Silent)) {
					throw new ConsistencyException(location, "Relabeling: Cannot relabel actions to " +
					                              "exceptions and vice-versa.");
				}
				
				ol[i] = p.Key;
				dl[i] = p.Value;
				++i;
			}

			this.behaviour = behaviour;
			this.originalLabels = ol;
			this.newLabels = dl;
			this.map = map;
		}

		public IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> GetMap() {
			// Double-checked locking: the map is built once under the lock and stored only after
			// it is complete. A source label listed twice keeps its last target.
			if(map == null) {
				lock(lockObj) {
					if(map == null) {
						var m = new Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabel>();
						for(int i = 0; i < originalLabels.Length; i++)
							m[originalLabels[i]] = newLabels[i];
						map = m;
					}
				}
			}
			
			return map;
		}
		
		public override IEnumerable<Construct> Children {
			get { yield return Behaviour; }
		}
		
		public PelrifenEdgeLabel[] OriginalLabels {
			get { return this.originalLabels; }
		}
		
		public PelrifenEdgeLabel[] NewLabels {
			get { return this.newLabels; }
		}
		
		public Construct Behaviour {
			get { return behaviour; }
		}
			
		#region core pelrifen IAlphabetRefinable
		// ---- public ----
		public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
		{
			bool hasBeenInitialized = edgeLabels != null;

			if(edgeLabels == null)
				edgeLabels = new HashSet<PelrifenEdgeLabel>();

			var labelMap = GetMap();
			// The behaviour is always refined first. On later calls, if it reports no change, this
			// node's set is left as is and false is returned.
			if(behaviour.RefineEdgeLabels(visitedProcesses) || !hasBeenInitialized) {
				bool r = false;
				
				// For example, with the map {a to b, c to silent} and behaviour labels {a, c, d},
				// this node gets {b, d}: mapped labels are replaced, silent targets are dropped
				// and unmapped labels are kept.
				foreach(PelrifenEdgeLabel e in behaviour.EdgeLabels)
					if(labelMap.ContainsKey(e))
					{
						PelrifenEdgeLabel newLabel = labelMap[e];
						if(newLabel != PelrifenEdgeLabel.Silent)
							r = edgeLabels.Add(newLabel) || r;
					}
					else r = edgeLabels.Add(e) || r;
				
				return r;
			}

			return false;
		}
		#endregion
		
		public override IEnumerable<Assignment> GetAssignments(int index = 0) {
			return behaviour.GetAssignments(index);
		}
		
		public override string ToString()
		{
			string labels = "";
			foreach(PelrifenEdgeLabel l in this.OriginalLabels)
				labels += ", " + l.Name;
			string newlabels = "";
			foreach(PelrifenEdgeLabel l in this.NewLabels)
				newlabels += ", " + l.Name;
			
			// Each name was prefixed with a comma and a space, so dropping the first two
			// characters gives, for example, relabel {a, b} by {x, y}.
			return "relabel {" + labels.Substring(2, labels.Length-2) + "} by {" +
				newlabels.Substring(2, newlabels.Length-2) + "}";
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
			
			Relabeling other = element as Relabeling;
			// Equal label counts and equal behaviours are required first; then every
			// source-to-target pair of this map must occur in the other map.
			if(other == null || other.originalLabels.Length != originalLabels.Length || !other.behaviour.Equals(behaviour))
				return false;
			
			var m1 = this.GetMap();
			var m2 = other.GetMap();
			foreach(var p in m1)
				if(!m2.Contains(p))
					return false;
			return true;
		}
		
		protected override int GetSyntaxHashCodeValue ()
		{
			int h = base.GetSyntaxHashCodeValue();
			
			var state = 0;
			for(int i = 0; i < originalLabels.Length; ++i)
			{
				// Each source label is hashed together with its target, and the pairs are combined
				// as an unordered set. Reordering the pairs therefore does not change the hash,
				// matching the map comparison in Equals.
				var data = Hashing.CombineHashCodes(originalLabels[i].GetHashCode(), newLabels[i].GetHashCode());
				state = Hashing.CombineHashCodesUnorderedSet(state, data);
			}
			
			return Hashing.CombineHashCodes(h, state);
		}
		
		private readonly Construct behaviour;
		private readonly PelrifenEdgeLabel[] originalLabels;
		private readonly PelrifenEdgeLabel[] newLabels;
		private IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> map;
		private object lockObj = new object();
		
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
