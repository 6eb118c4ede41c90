using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;


namespace Pelrifen.Language
{
    /// <summary>
    /// Represents a relabeling.
    /// </summary>
    public sealed class Relabeling : Construct
    {
        /// <summary>
        /// The behaviour of the construct.
        /// </summary>
        private readonly Construct behaviour;
        /// <summary>
        /// The original labels.
        /// </summary>
        private readonly PelrifenEdgeLabel[] originalLabels;
        /// <summary>
        /// The new labels.
        /// </summary>
        private readonly PelrifenEdgeLabel[] newLabels;
        /// <summary>
        /// The mapping of edge labels.
        /// </summary>
        private IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> map = null;


        /// <summary>
        /// Create a relabeling.
        /// </summary>
        /// <param name="srcLabels">The original labels.</param>
        /// <param name="behaviour">The behaviour of the construct.</param>
        /// <param name="location">The location of the construct.</param>
        public Relabeling(PelrifenEdgeLabel[] srcLabels, Construct behaviour, ILocation location)
          : base(location)
        {
            if (srcLabels == null) throw new ArgumentNullException(nameof(srcLabels));
            if (behaviour == null) throw new ArgumentNullException(nameof(behaviour));
            // The silent action may never be a source label, in any of the three constructors.
            if (System.Linq.Enumerable.Contains(srcLabels, PelrifenEdgeLabel.Silent)) throw new ConsistencyException(null, "Relabeling: Cannot relabel the silent action.");

            this.behaviour = behaviour;
            this.originalLabels = srcLabels;
            this.newLabels = new PelrifenEdgeLabel[srcLabels.Length];
            // With no destination labels given, every source label is mapped to the silent action,
            // i.e. the listed labels are hidden.
            for (int i = 0; i < newLabels.Length; i++)
                newLabels[i] = PelrifenEdgeLabel.Silent;
        }


        /// <summary>
        /// Create a relabeling.
        /// </summary>
        /// <param name="srcLabels">The original labels.</param>
        /// <param name="destLabels">The new labels.</param>
        /// <param name="behaviour">The behaviour of the construct.</param>
        /// <param name="location">The location of the construct.</param>
        public Relabeling(PelrifenEdgeLabel[] srcLabels, PelrifenEdgeLabel[] destLabels, Construct behaviour, ILocation location)
          : base(location)
        {
            if (srcLabels == null) throw new ArgumentNullException(nameof(srcLabels));
            if (destLabels == null) throw new ArgumentNullException(nameof(destLabels));
            if (behaviour== null) throw new ArgumentNullException(nameof(behaviour));
            // Source and destination labels are paired by index, so the arrays must have equal
            // length.
            if (srcLabels.Length != destLabels.Length) throw new ConsistencyException(null, "Relabeling: The numbers of old and new labels must be equal.");
            if (System.Linq.Enumerable.Contains(srcLabels, PelrifenEdgeLabel.Silent)) throw new ConsistencyException(null, "Relabeling: Cannot relabel the silent action.");

            // Actions map only to actions and exceptions only to exceptions, except that an
            // exception may be mapped to the silent action to hide it.
            for (int i = 0; i < srcLabels.Length; i++)
                if ((!(srcLabels[i] is ExceptionSymbol) && destLabels[i] is ExceptionSymbol) ||
                  (srcLabels[i] is ExceptionSymbol && !(destLabels[i] is ExceptionSymbol) && destLabels[i] != PelrifenEdgeLabel.Silent))
                {
                    throw new ConsistencyException(null, "Relabeling: Cannot relabel actions to exceptions and vice-versa.");
                }

            this.behaviour = behaviour;
            this.originalLabels = srcLabels;
            this.newLabels = destLabels;
        }


        /// <summary>
        /// Create a relabeling.
        /// </summary>
        /// <param name="map">The map of labels to be relabeled (from -> to). Cannot contain τ.</param>
        /// <param name="behaviour">The behaviour of the construct.</param>
        /// <param name="location">The location of the construct.</param>
        public Relabeling(IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> map, Construct behaviour, ILocation location)
          : base(location)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            if (behaviour == null) throw new ArgumentNullException(nameof(behaviour));
            if (map.ContainsKey(PelrifenEdgeLabel.Silent)) throw new ConsistencyException(null, "Relabeling: Cannot relabel the silent action.");

            var oldl = new PelrifenEdgeLabel[map.Count];
            var newl = new PelrifenEdgeLabel[map.Count];
            var i = 0;
            foreach (var kv in map)
            {
                if ((!(kv.Key is ExceptionSymbol) && kv.Value is ExceptionSymbol) || (kv.Key is ExceptionSymbol && !(kv.Value is ExceptionSymbol) && kv.Value != PelrifenEdgeLabel.Silent))
                    throw new ConsistencyException(null, "Relabeling: Cannot relabel actions to exceptions and vice-versa.");
                oldl[i] = kv.Key;
                newl[i] = kv.Value;
                i++;
            }

            this.behaviour = behaviour;
            this.originalLabels = oldl;
            this.newLabels = newl;
            // The caller's dictionary is kept as the map, so GetMap returns it as it is rather
            // than building a copy.
            this.map = map;
        }


        private object lockObj = new object();

        /// <summary>
        /// Gets the element labelling on demand.
        /// </summary>
        public IDictionary<PelrifenEdgeLabel, PelrifenEdgeLabel> GetMap()
        {
            // Double-checked lazy creation: the dictionary is published only after it is fully
            // built, so concurrent readers either see null or a complete map.
            if (map == null)
            {
                lock (lockObj)
                {
                    if (map == null)
                    {
                        var d = new Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabel>();
                        for (int i = 0; i < originalLabels.Length; i++)
                            d[originalLabels[i]] = newLabels[i];

                        map = d;
                    }
                }
            }

            return map;
        }


        /// <summary>
        /// The child constructs of the construct.
        /// </summary>
        public override IEnumerable<Construct> Children
        {
            get
            {
                yield return behaviour;
            }
        }


        /// <summary>
        /// The original edge labels.
        /// </summary>
        public PelrifenEdgeLabel[] OriginalLabels
        {
            get { return originalLabels; }
        }

        /// <summary>
        /// The new edge labels.
        /// </summary>
        public PelrifenEdgeLabel[] NewLabels
        {
            get { return newLabels; }
        }

        /// <summary>
        /// Compute all edge labels.
        /// </summary>
        /// <param name="visitedProcesses">The processes visited to compute the edge labels so far. This is needed to track recursion.</param>
        /// <returns>True if the set of edge labels has changed, false otherwise.</returns>
        public override bool RefineEdgeLabels(Stack<ProcessSymbol> visitedProcesses)
        {
            // The previous flag decides whether the labels must be recomputed on a first visit
            // even when the child reports no change.
            var oldIEL = isEdgeLabelsComputed;

            isEdgeLabelsComputed = true;

            var d = GetMap();

            if (behaviour.RefineEdgeLabels(visitedProcesses) || !oldIEL)
            {
                var changed = false;
                foreach (var el in behaviour.EdgeLabels)
                {
                    if (d.ContainsKey(el))
                    {
                        // Labels mapped to the silent action are dropped rather than added as a
                        // label.
                        if (d[el] != PelrifenEdgeLabel.Silent)
                            changed |= edgeLabels.Add(d[el]);
                    }
                    else
                        changed |= edgeLabels.Add(el);
                }

                return changed;
            }

            return false;
        }


        /// <summary>
        /// The behaviour of the construct.
        /// </summary>
        public Construct Behaviour
        {
            get { return behaviour; }
        }


        /// <summary>
        /// Gets the sequential assignments performed in the construct as an expression. If there are multiple assignment, it is an e-assignment.
        /// </summary>
        /// <param name="index">The index of the general assignment parts, needed when e-assignments are assigned.</param>
        /// <returns>The assignments as an expression.</returns>
        public override IEnumerable<Assignment> GetAssignments(int index = 0)
        {
            return behaviour.GetAssignments(index);
        }


        /// <summary>
        /// Returns a string representation of the construct.
        /// </summary>
        public override string ToString()
        {
            string orgl = "";
            foreach (var l in OriginalLabels)
                orgl += ", " + l.Name;
            string newl = "";
            foreach (var l in NewLabels)
                newl += ", " + l.Name;

            // Substring(2) strips the leading ", " separator; with an empty label list it would
            // throw, since the string is empty.
            return "relabel {" + orgl.Substring(2) + "} by {" + newl.Substring(2) + "}";
        }


        /// <summary>
        /// Returns true if the two elements are syntactically equal.
        /// </summary>
        /// <param name="element">The element to compare to.</param>
        public override bool Equals(Construct element)
        {
            if (element == (object) this)
                return true;

            if (element == null || element.GetHashCode() != GetHashCode())
                return false;

            var other = element as Relabeling;
            // Equal lengths plus every own pair being present in the other map make the maps equal
            // only if neither side has duplicate source labels.
            if (other == null || other.originalLabels.Length != originalLabels.Length || !other.behaviour.Equals(behaviour))
                return false;

            var mem = GetMap();
            var omm = other.GetMap();

            foreach (var kv in mem)
                if (!omm.Contains(kv))
                    return false;

            return true;
        }


        /// <summary>
        /// Get the syntactic hash code value.
        /// </summary>
        protected override int GetSyntaxHashCodeValue()
        {
            unchecked {
                int hash = base.GetSyntaxHashCodeValue();

                int temp = 0;
                for (int i = 0; i < originalLabels.Length; i++)
                {
                    int h = Hashing.CombineHashCodes(originalLabels[i].GetHashCode(), newLabels[i].GetHashCode());
                    // Pairs are combined order-independently so that two relabelings listing the
                    // same pairs in different order hash alike, as Equals requires.
                    temp = Hashing.CombineHashCodesUnorderedSet(temp, h);
                }

                hash = Hashing.CombineHashCodes(hash, temp); 

                return hash;
            }
        }


        /// <summary>
        /// Accept a construct visitor to traverse the construct tree.
        /// </summary>
        /// <param name="transformer">The transformer to accept.</param>
        protected internal override Construct AcceptTraverse(SyntaxTransformer transformer)
        {
            return transformer.Traverse(this);
        }

        /// <summary>
        /// Accept a transformer to transform the construct tree.
        /// </summary>
        /// <param name="transformer">The transformer to accept.</param>
        protected internal override Construct AcceptTransform(SyntaxTransformer transformer)
        {
            return transformer.Transform(this);
        }
    }
}
