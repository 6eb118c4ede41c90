/*
 * Builds synchronization vectors for composing components. Pelrifen vectors are translated to
 * automaton edge labels through the per-role label mapping, and a single component gets one vector
 * per label of its alphabet. Two composed parts are joined by padding the vectors that act alone
 * with nulls and by combining matching vectors of both sides. Each method looks labels up in
 * dictionaries it is handed, so every label it meets must already be present in them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pair = Pelrifen.Pair;
using Pelrifen.Modularity;
using Pelrifen.Automaton;

namespace Pelrifen.Language
{
	static class ParallelHelpers
	{
		public static SyncVector[] TransformSyncVectors(PelrifenSyncVector[] pelrifenSyncVectors,
			Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels)
		{
			// Labels and roles are paired by position; a null label stays null, marking a
			// component that takes no part in this vector.
			return pelrifenSyncVectors.SelectArray(msv => new SyncVector(
				msv.Labels.SelectArray((ml, i) => ml == null ? null : edgeLabels[ml][msv.Roles[i]]),
				 edgeLabels[msv.Result][msv.ResultRole], msv.SourceLocation, msv.Comment));
		}

		public static Pair<SyncVector[], EdgeLabel[]> GetSyncVectorsAndInputEnabledLabels(IEnumerable<EdgeLabel> alphabet,
			Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels, ILocation location)
		{
			var syncs = new List<SyncVector>();
			var inputEnabled = new List<EdgeLabel>();
			foreach (var comp1A in alphabet)
			{
				var oldComp1A = reverseEdgeLabels[comp1A];
				// Silent labels get a null result, so the step is not visible outside; broadcast
				// receive labels are collected as input-enabled.
				syncs.Add(new SyncVector(new[] { comp1A },
					oldComp1A.Item1.SyncMode == SyncMode.Silent ? null : comp1A, location));
				if (oldComp1A.Item1.SyncMode == SyncMode.Broadcast && oldComp1A.Item2 == SyncRole.Receive)
				{
					inputEnabled.Add(comp1A);
				}
			}
			return Pair.Create(syncs.ToArray(), inputEnabled.ToArray());
		}

		public static SyncVector[] GetParallelSyncVectors(
			int comp1Length, SyncVector[] comp1Syncs, int comp2Length, SyncVector[] comp2Syncs,
			ICollection<PelrifenEdgeLabel> syncAlphabet, Dictionary<PelrifenEdgeLabel, PelrifenEdgeLabelMapping> edgeLabels,
			Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels,
			ILocation location)
		{
			var newSyncs = new List<SyncVector>();
			var sharedSyncs1 = new Dictionary<EdgeLabel, List<SyncVector>>();
			var sharedSyncs2 = new Dictionary<EdgeLabel, List<SyncVector>>();
			// These are arrays of nulls sized to the other side. A vector from the first part gets
			// comp2Length nulls after it and one from the second part gets comp1Length nulls
			// before it, so each padded vector has comp1Length + comp2Length entries.
			var empty1Post = new EdgeLabel[comp2Length];
			var empty2Pre = new EdgeLabel[comp1Length];

			void ProduceCombinations(EdgeLabel label1, EdgeLabel label2, EdgeLabel resultLabel)
			{
				// Forms the Cartesian product of both groups with the first part's labels first: 2
				// send vectors against 3 receive vectors give 6 vectors with resultLabel, and
				// nothing is produced if either group is missing.
				if (sharedSyncs1.ContainsKey(label1) && sharedSyncs2.ContainsKey(label2))
				{
					foreach (var sv1 in sharedSyncs1[label1])
					{
						foreach (var sv2 in sharedSyncs2[label2])
						{
							newSyncs.Add(new SyncVector(sv1.Labels.Concat(sv2.Labels), resultLabel, location));
						}
					}
				}
			}

			void PassThrough(SyncVector sv, bool isComp1)
			{
				newSyncs.Add(new SyncVector(isComp1 ? sv.Labels.Concat(empty1Post) : empty2Pre.Concat(sv.Labels),
					sv.Result, sv.SourceLocation, sv.Comment));
			}

			void PassThroughAll(IEnumerable<SyncVector> svs, bool isComp1)
			{
				foreach (var sv in svs)
				{
					PassThrough(sv, isComp1);
				}
			}

			foreach (var comp1Sync in comp1Syncs)
			{
				// A vector whose result label is not in syncAlphabet passes through alone;
				// otherwise it is grouped by its result label for pairing below.
				var isWildcard = (comp1Sync.Result == null ?
					Pair.Create(PelrifenEdgeLabel.Silent, SyncRole.Sync) : reverseEdgeLabels[comp1Sync.Result]).Item1;
				if (!syncAlphabet.Contains(isWildcard))
				{
					PassThrough(comp1Sync, true);
				}
				else
				{
					if (!sharedSyncs1.ContainsKey(comp1Sync.Result))
					{
						sharedSyncs1.Add(comp1Sync.Result, new List<SyncVector>());
					}
					sharedSyncs1[comp1Sync.Result].Add(comp1Sync);
				}
			}

			foreach (var comp2Sync in comp2Syncs)
			{
				var isWildcard = (comp2Sync.Result == null ?
					Pair.Create(PelrifenEdgeLabel.Silent, SyncRole.Sync) : reverseEdgeLabels[comp2Sync.Result]).Item1;
				if (!syncAlphabet.Contains(isWildcard))
				{
					PassThrough(comp2Sync, false);
				}
				else
				{
					if (!sharedSyncs2.ContainsKey(comp2Sync.Result))
					{
						sharedSyncs2.Add(comp2Sync.Result, new List<SyncVector>());
					}
					sharedSyncs2[comp2Sync.Result].Add(comp2Sync);
				}
			}

			foreach (var oldLabel in syncAlphabet)
			{
				var labelMap = edgeLabels[oldLabel];
				// Binary: each side may still send, receive or sync alone, and every send of one
				// side is also paired with every receive of the other to give a sync.
				if (oldLabel.SyncMode == SyncMode.Binary)
				{
					if (sharedSyncs1.ContainsKey(labelMap.SendLabel))
						PassThroughAll(sharedSyncs1[labelMap.SendLabel], true);
					if (sharedSyncs1.ContainsKey(labelMap.SyncLabel))
						PassThroughAll(sharedSyncs1[labelMap.SyncLabel], true);
					if (sharedSyncs1.ContainsKey(labelMap.ReceiveLabel))
						PassThroughAll(sharedSyncs1[labelMap.ReceiveLabel], true);
					if (sharedSyncs2.ContainsKey(labelMap.SendLabel))
						PassThroughAll(sharedSyncs2[labelMap.SendLabel], false);
					if (sharedSyncs2.ContainsKey(labelMap.SyncLabel))
						PassThroughAll(sharedSyncs2[labelMap.SyncLabel], false);
					if (sharedSyncs2.ContainsKey(labelMap.ReceiveLabel))
						PassThroughAll(sharedSyncs2[labelMap.ReceiveLabel], false);
					ProduceCombinations(labelMap.SendLabel, labelMap.ReceiveLabel, labelMap.SyncLabel);
					ProduceCombinations(labelMap.ReceiveLabel, labelMap.SendLabel, labelMap.SyncLabel);
				}
				else if (oldLabel.SyncMode == SyncMode.Broadcast)
				{
					// Broadcast receivers join each other when both sides have them; otherwise the
					// existing ones pass through alone.
					if (sharedSyncs1.ContainsKey(labelMap.ReceiveLabel) && sharedSyncs2.ContainsKey(labelMap.ReceiveLabel))
					{
						ProduceCombinations(labelMap.ReceiveLabel, labelMap.ReceiveLabel, labelMap.ReceiveLabel);
					}
					else
					{
						if (sharedSyncs1.ContainsKey(labelMap.ReceiveLabel))
							PassThroughAll(sharedSyncs1[labelMap.ReceiveLabel], true);
						if (sharedSyncs2.ContainsKey(labelMap.ReceiveLabel))
							PassThroughAll(sharedSyncs2[labelMap.ReceiveLabel], false);
					}
					// A sender from the first part must take along the second part's receivers
					// when there are any, and acts alone only when there are none; the next block
					// is the mirror case.
					if (sharedSyncs2.ContainsKey(labelMap.ReceiveLabel))
					{
						ProduceCombinations(labelMap.SendLabel, labelMap.ReceiveLabel, labelMap.SendLabel);
					}
					else if (sharedSyncs1.ContainsKey(labelMap.SendLabel))
					{
						PassThroughAll(sharedSyncs1[labelMap.SendLabel], true);
					}
					if (sharedSyncs1.ContainsKey(labelMap.ReceiveLabel))
					{
						ProduceCombinations(labelMap.ReceiveLabel, labelMap.SendLabel, labelMap.SendLabel);
					}
					else if (sharedSyncs2.ContainsKey(labelMap.SendLabel))
					{
						PassThroughAll(sharedSyncs2[labelMap.SendLabel], false);
					}
				}
				else
				{
					// Other modes synchronize both sides on the same label with no pass-through,
					// so neither side can take that label alone.
					ProduceCombinations(labelMap.SyncLabel, labelMap.SyncLabel, labelMap.SyncLabel);
				}
			}

			return newSyncs.ToArray();
		}
	}
}
