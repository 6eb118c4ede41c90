/*
 * Flattens a network of several automata into one automaton by breadth-first exploration of the
 * location tuples reachable from every combination of initial locations. Convert builds the
 * initial tuples and hands them to ExploreParallel. ExploreParallel numbers each component
 * location, keys product locations by integer tuples compared by content, and asks
 * ParallelComposition.ExploreParallel for successors, creating and queueing a product location the
 * first time its tuple is seen. The resulting automaton sits alone in a composition with one sync
 * vector per distinct edge label, and the rest of the network is carried over unchanged. A network
 * with a single automaton is returned as it is.
 */
using Pelrifen.Modularity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelrifen.Automaton
{
	/// <summary>
	/// <see cref="ModelConversion{NSHAModel}"/> that explores the reachable states of a
	/// Network-of-SHA and returns an equivalent but flattened Network-of-SHA.
	/// </summary>
	public sealed class CompositionFlatteningConversion : ModelConversion<NSHAModel>
	{
		/// <inheritdoc/>
		public override Guid Id => AutomatonComponents.CompositionFlatteningConversion;

		/// <inheritdoc/>
		public override string Name => "NSHA → SHA";

		/// <inheritdoc/>
		public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

		/// <inheritdoc/>
		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject? conversionParameters)
			=> Enumerable.Empty<Guid>();

		/// <inheritdoc/>
		public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

		/// <inheritdoc/>
		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject? conversionParameters)
			=> Enumerable.Empty<Guid>();

		/// <inheritdoc/>
		protected override string ConversionStatusString => "Flattening the automata network...";

		/// <inheritdoc/>
		protected override IModel[] Convert(NSHAModel source, OperationState operationState, IErrorHandler errors)
		{
			var network = source.AutomataNetwork;
			var composition = network.AutomataComposition;
			var automataRefs = composition.Automata;

			// With one automaton there is nothing to compose, so the source model itself is the
			// result.
			if (automataRefs.Length == 1)
				return new[] { source };

			var initialLocationCombinations = new List<Location[]>();

			// Position i of this counter indexes automaton i's initial locations and is bounded by
			// that automaton's last index. The do-while records the all-zero tuple before the
			// first increment, so each automaton needs at least one initial location.
			var locCombination = new int[automataRefs.Length];
			do
			{
				var initialLocations = new Location[automataRefs.Length];
				for (int i = 0; i < initialLocations.Length; i++)
					initialLocations[i] = automataRefs[i].Automaton.InitialLocations[locCombination[i]];
				initialLocationCombinations.Add(initialLocations);
			}
			while (locCombination.IncrementCombination(i => automataRefs[i].Automaton.InitialLocations.Length - 1));

			Pair<Location[], Location[]> result;
			try
			{
				// Rates are multiplied only for CTMC and CTMDP models; the flag is passed on
				// unchanged to the parallel composition.
				result = ExploreParallel(
					automataRefs.SelectMany(ar => ar.Automaton.Locations),
					initialLocationCombinations,
					composition.Synchronisations,
					automataRefs.SelectArray(ar => ar.InputEnabledLabels),
					network.ModelType == ModelType.CTMC || network.ModelType == ModelType.CTMDP);
			}
			catch (ErrorException ec)
			{
				// An ErrorException from exploration is reported under this conversion's Id, and
				// null is returned instead of a model.
				errors.Add(ec.ToError(this.Id));
				return null;
			}

			var name = automataRefs.Select(ar => ar.Automaton.Name).Implode(" || ");
			var variables = automataRefs.SelectMany(ar => ar.Automaton.Variables).ToArray();
			// The initial-state restrictions of all automata are joined into one CNF expression
			// for the flattened automaton.
			var stateRestriction = new CommentedExpression(Expressions.NormalForms.ImplodeCNF(automataRefs.Select(ar => ar.Automaton.InitialStatesRestriction.Expression)), null);
			var userDefinedFunctions = automataRefs.SelectMany(ar => ar.Automaton.Functions).ToArray();
			var sourceLocation = AggregateLocation.Create(automataRefs.SelectArray(ar => ar.Automaton.SourceLocation));
			var flattened = new Automaton(name, variables, stateRestriction, result.Item1, result.Item2, userDefinedFunctions, sourceLocation);

			// Null labels are dropped and duplicates removed; the resulting array also becomes the
			// network's list of labels.
			var allLabels = flattened.Locations.SelectMany(l => l.Edges.Select(e => e.Label)).WhereNotNull().Distinct().ToArray();

			// Each label gets a sync vector containing only itself, so every edge of the single
			// automaton fires alone under its own label; the automaton reference lists no
			// input-enabled labels.
			var syncVectors = allLabels.SelectArray(el => new SyncVector(new[] { el }, el, el.Location, null));
			var onlyAutomaton = new AutomataComposition(
				new[] { new AutomataComposition.AutomatonReference(flattened, Array.Empty<EdgeLabel>(), sourceLocation) },
				syncVectors,
				composition.Location,
				composition.Comment);

			var automatonNetwork = new AutomataNetwork(
				network.JaniVersion,
				network.Name,
				network.Metadata,
				network.ModelType,
				network.Features,
				allLabels,
				network.Constants,
				network.GlobalVariables,
				network.InitialStatesRestriction,
				network.Datatypes,
				network.GlobalFunctions,
				network.Properties,
				onlyAutomaton,
				network.Location);

			// The source's restrictions and tags are copied to the flattened model.
			return new IModel[] { new NSHAModel(automatonNetwork, null, source.OriginalDocument, source.Restrictions, source.Tags) };
		}

		/// <summary>
		/// Returns all product locations created during exploration as Item1 and the product
		/// locations of the initial tuples as Item2.
		/// </summary>
		private static Pair<Location[], Location[]> ExploreParallel(IEnumerable<Location> locations, IEnumerable<Location[]> initialCombinations, SyncVector[] syncs, EdgeLabel[][] inputEnabledLabels, bool multiplyRates)
		{
			// compute a unique number for every location to enable a more efficient handling in co-enabling
			var locToNum = new Dictionary<Location, int>();
			var numToLoc = new List<Location>();
			// A location seen twice keeps its first number; numbers run densely from 0, so
			// numToLoc[n] is the inverse of locToNum.
			foreach (var loc in locations)
			{
				if (!locToNum.ContainsKey(loc))
				{
					locToNum.Add(loc, numToLoc.Count);
					numToLoc.Add(loc);
				}
			}

			// Keys are compared by content rather than by reference, so a tuple reached along
			// several paths maps to a single product location.
			var newLocations = new Dictionary<int[], Location>(new IntArrayEqualityComparer());

			// Names the product location by joining component names with " || " and registers it.
			// Add throws on a tuple that is already present, so callers must check first.
			Location makeNewLocation(int[] ilc)
			{
				var loc = new Location(
					string.Join(" || ", ilc.Select(ln => numToLoc[ln].Name)),
					ilc.SelectArray(ln => numToLoc[ln].Label),
					AggregateLocation.Create(ilc.SelectArray(ln => numToLoc[ln].SourceLocation)),
					null); ;

				newLocations.Add(ilc, loc);
				return loc;
			}

			// This query is deferred and is enumerated twice, at 140 and 142, producing fresh
			// arrays each time; the queued arrays still find their locations because the
			// dictionary compares keys by content.
			var byNumberInitialCombinations = initialCombinations.Select(lcp => lcp.SelectArray(loc => locToNum[loc]));
			var initialLocations = byNumberInitialCombinations.Select(makeNewLocation).ToArray();

			// Each tuple enters the queue only once: initial tuples here, and others only when
			// first created at 157. The loop therefore ends once no new tuple is discovered.
			var locationAgenda = new Queue<int[]>(byNumberInitialCombinations);
			while (locationAgenda.Count != 0)
			{
				var ilc = locationAgenda.Dequeue();
				ParallelComposition.ExploreParallel(
					newLocations[ilc],
					ilc.SelectArray(ln => numToLoc[ln]),
					syncs,
					inputEnabledLabels,
					locComb =>
					{
						// Maps a successor tuple to its product location, reusing an existing one,
						// or else queueing and creating a new one.
						var locByNumComb = locComb.SelectArray(loc => locToNum[loc]);
						if (newLocations.ContainsKey(locByNumComb))
							return newLocations[locByNumComb];

						locationAgenda.Enqueue(locByNumComb);
						return makeNewLocation(locByNumComb);
					},
					null,
					multiplyRates);
			}
			return Pair.Create(newLocations.SelectArray(kvp => kvp.Value), initialLocations);
		}

		private sealed class IntArrayEqualityComparer : IEqualityComparer<int[]?>
		{
			public bool Equals(int[]? x, int[]? y)
			{
				// Element-wise equality; null equals only null.
				if (x == y)
					return true;

				if (x == null || y == null || x.Length != y.Length)
					return false;

				for (int i = 0; i < x.Length; i++)
				{
					if (x[i] != y[i])
						return false;
				}

				return true;
			}

			public int GetHashCode(int[]? obj)
			{
				// Polynomial hash with multiplier 31; for [1, 2] it computes (seed·31 + 1)·31 + 2,
				// wrapping on overflow in the default unchecked context. A null array hashes like
				// an empty one.
				int hash = 274865830;
				foreach (int i in obj ?? Array.Empty<int>())
					hash = hash * 31 + i;
				return hash;
			}
		}
	}
}
