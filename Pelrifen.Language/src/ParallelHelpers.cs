/*
 * Builds synchronisation vectors for automata networks from Pelrifen edge labels. The first
 * function translates Pelrifen sync vectors label by label through the edge-label mapping. The
 * second gives a single component one vector per alphabet label and collects its broadcast-receive
 * labels as input-enabled. The third composes two already built components in parallel. It pads
 * vectors that act on one side with empty slots for the other, and joins vectors from both sides
 * on shared labels according to the label's sync mode.
 */
using System.Collections.Generic;
using Pelrifen.Automaton;
using Pelrifen.Modularity;

namespace Pelrifen.Language {
    internal static class ParallelHelpers {
        /// <summary>
        /// Maps Pelrifen sync vectors to automaton labels by looking each label up and indexing the
        /// mapping by role. Null entries stay null for components that take no part. A label
        /// missing from edgeLabels throws.
        /// </summary>
        public static SyncVector[] TransformSyncVectors(PelrifenSyncVector[] pelrifenSyncVectors, Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels) {
            // Roles is indexed in step with Labels, so Roles[i] picks the mapped variant of the
            // i-th label.
            return pelrifenSyncVectors.SelectArray(msv => new SyncVector(
                msv.Labels.SelectArray((ml, i) => ml == null ? null : edgeLabels[ml][msv.Roles[i]]),
                edgeLabels[msv.Result][msv.ResultRole], msv.SourceLocation, msv.Comment));
        }

        /// <summary>
        /// Each alphabet label gets a one-element vector whose result is the label itself, or null
        /// when its Pelrifen label has SyncMode.None. Every label must be present in
        /// reverseEdgeLabels; a missing one throws.
        /// </summary>
        public static Pair<SyncVector[], EdgeLabel[]> GetSyncVectorsAndInputEnabledLabels(IEnumerable<EdgeLabel> alphabet, Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels, ILocation location) {
            var syncVectors = new List<SyncVector>();
            var inputEnabledLabels = new List<EdgeLabel>();
            foreach (EdgeLabel el in alphabet) {
                var v = reverseEdgeLabels[el];
                syncVectors.Add(new SyncVector(new[] { el }, v.Item1.SyncMode == SyncMode.None ? null : el, location));
                if (v.Item1.SyncMode == SyncMode.Broadcast && v.Item2 == SyncRole.Receive) {
                    inputEnabledLabels.Add(el);
                }
            }
            return Pair.Create(syncVectors.ToArray(), inputEnabledLabels.ToArray());
        }

        /// <summary>
        /// Output order: first the vectors whose result is outside the sync alphabet (side 1, then
        /// side 2), then, for each sync-alphabet label in enumeration order, the pass-throughs and
        /// joins that label's mode allows.
        /// </summary>
        public static SyncVector[] GetParallelSyncVectors(int comp1Length, SyncVector[] comp1Syncs, int comp2Length, SyncVector[] comp2Syncs, ICollection<PelrifenEdgeLabel> syncAlphabet,
            Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels, Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels, ILocation location) {

            var newSyncs = new List<SyncVector>();

            var sharedSyncs1 = new Dictionary<EdgeLabel, List<SyncVector>>();
            var sharedSyncs2 = new Dictionary<EdgeLabel, List<SyncVector>>();

            // These are arrays of nulls used as padding: empty1Post fills side 2's slots after a
            // side-1 vector, and empty2Pre fills side 1's slots before a side-2 vector.
            var empty1Post = new EdgeLabel[comp2Length];
            var empty2Pre = new EdgeLabel[comp1Length];

            // Forms the Cartesian product of side-1 vectors ending in label1 with side-2 vectors
            // ending in label2, each with resultLabel and the given location. For example, 2 and 3
            // matching vectors give 6. Nothing is added if either side has none.
            void ProduceCombinations(EdgeLabel label1, EdgeLabel label2, EdgeLabel resultLabel) {
                if (sharedSyncs1.ContainsKey(label1) && sharedSyncs2.ContainsKey(label2)) {
                    foreach (var sv1 in sharedSyncs1[label1]) {
                        foreach (var sv2 in sharedSyncs2[label2]) {
                            newSyncs.Add(new SyncVector(sv1.Labels.Concat(sv2.Labels), resultLabel, location));
                        }
                    }
                }
            }

            // A pass-through vector keeps its result, source location and comment; only its label
            // slots change.
            void PassThrough(SyncVector sv, bool isComp1) {
                newSyncs.Add(new SyncVector(isComp1 ? sv.Labels.Concat(empty1Post) : empty2Pre.Concat(sv.Labels), sv.Result, sv.SourceLocation, sv.Comment));
            }

            void PassThroughAll(IEnumerable<SyncVector> svs, bool isComp1) {
                foreach (var sv in svs) {
                    PassThrough(sv, isComp1);
                }
            }

            // A vector with no result is classified as the silent label. Vectors whose result is
            // outside the sync alphabet pass through here; the others are grouped by result label
            // and wait for the per-label step below.
            foreach (SyncVector sv in comp1Syncs) {
                var result = sv.Result == null ? Pair.Create(PelrifenEdgeLabel.Silent, SyncRole.Sync) : reverseEdgeLabels[sv.Result];
                if (!syncAlphabet.Contains(result.Item1)) {
                    PassThrough(sv, true);
                }
                else {
                    if (!sharedSyncs1.ContainsKey(sv.Result)) {
                        sharedSyncs1.Add(sv.Result, new List<SyncVector>());
                    }
                    sharedSyncs1[sv.Result].Add(sv);
                }
            }

            foreach (SyncVector sv in comp2Syncs) {
                var result = sv.Result == null ? Pair.Create(PelrifenEdgeLabel.Silent, SyncRole.Sync) : reverseEdgeLabels[sv.Result];
                if (!syncAlphabet.Contains(result.Item1)) {
                    PassThrough(sv, false);
                }
                else {
                    if (!sharedSyncs2.ContainsKey(sv.Result)) {
                        sharedSyncs2.Add(sv.Result, new List<SyncVector>());
                    }
                    sharedSyncs2[sv.Result].Add(sv);
                }
            }

            // Grouped vectors are emitted only in this loop. A group that no branch passes through
            // or combines is dropped; for silent labels, only joined pairs are produced.
            // edgeLabels must hold every sync-alphabet label.
            foreach (PelrifenEdgeLabel ml in syncAlphabet) {
                var mapping = edgeLabels[ml];

                // Binary: each side may still send, receive or sync alone, so all three groups
                // pass through. In addition, a send on one side meets a receive on the other as
                // one vector with the sync label. For example, a side-1 send and a side-2 receive
                // give both padded vectors plus one joined vector.
                if (ml.SyncMode == SyncMode.Binary) {
                    if (sharedSyncs1.ContainsKey(mapping.SendLabel)) {
                        PassThroughAll(sharedSyncs1[mapping.SendLabel], true);
                    }
                    if (sharedSyncs1.ContainsKey(mapping.SyncLabel)) {
                        PassThroughAll(sharedSyncs1[mapping.SyncLabel], true);
                    }
                    if (sharedSyncs1.ContainsKey(mapping.ReceiveLabel)) {
                        PassThroughAll(sharedSyncs1[mapping.ReceiveLabel], true);
                    }
                    if (sharedSyncs2.ContainsKey(mapping.SendLabel)) {
                        PassThroughAll(sharedSyncs2[mapping.SendLabel], false);
                    }
                    if (sharedSyncs2.ContainsKey(mapping.SyncLabel)) {
                        PassThroughAll(sharedSyncs2[mapping.SyncLabel], false);
                    }
                    if (sharedSyncs2.ContainsKey(mapping.ReceiveLabel)) {
                        PassThroughAll(sharedSyncs2[mapping.ReceiveLabel], false);
                    }

                    ProduceCombinations(mapping.SendLabel, mapping.ReceiveLabel, mapping.SyncLabel);
                    ProduceCombinations(mapping.ReceiveLabel, mapping.SendLabel, mapping.SyncLabel);
                }
                else if (ml.SyncMode == SyncMode.Broadcast) {
                    // Broadcast receives: when both sides can receive they must receive together,
                    // so only joined vectors are made; otherwise the receiving side's vectors pass
                    // through alone.
                    if (sharedSyncs1.ContainsKey(mapping.ReceiveLabel) && sharedSyncs2.ContainsKey(mapping.ReceiveLabel)) {
                        ProduceCombinations(mapping.ReceiveLabel, mapping.ReceiveLabel, mapping.ReceiveLabel);
                    }
                    else {
                        if (sharedSyncs1.ContainsKey(mapping.ReceiveLabel)) {
                            PassThroughAll(sharedSyncs1[mapping.ReceiveLabel], true);
                        }
                        if (sharedSyncs2.ContainsKey(mapping.ReceiveLabel)) {
                            PassThroughAll(sharedSyncs2[mapping.ReceiveLabel], false);
                        }
                    }

                    // A side-1 send takes a side-2 receive along when side 2 has one, and the
                    // result is the send label. Only if side 2 has no receive vectors do side 1's
                    // sends pass through alone. The next block mirrors this for side 2's sends.
                    if (sharedSyncs2.ContainsKey(mapping.ReceiveLabel)) {
                        ProduceCombinations(mapping.SendLabel, mapping.ReceiveLabel, mapping.SendLabel);
                    }
                    else if (sharedSyncs1.ContainsKey(mapping.SendLabel)) {
                        PassThroughAll(sharedSyncs1[mapping.SendLabel], true);
                    }

                    if (sharedSyncs1.ContainsKey(mapping.ReceiveLabel)) {
                        ProduceCombinations(mapping.ReceiveLabel, mapping.SendLabel, mapping.SendLabel);
                    }
                    else if (sharedSyncs2.ContainsKey(mapping.SendLabel)) {
                        PassThroughAll(sharedSyncs2[mapping.SendLabel], false);
                    }
                }
                else {
                    // silent
                    ProduceCombinations(mapping.SyncLabel, mapping.SyncLabel, mapping.SyncLabel);
                }
            }

            return newSyncs.ToArray();
        }

    }
}
