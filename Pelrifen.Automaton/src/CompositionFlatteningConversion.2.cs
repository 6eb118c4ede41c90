/*
 * Flattens a network of several automata into one automaton, and returns the result as a new
 * single-automaton model. It first lists every combination of the components' initial locations.
 * ExploreParallel then builds the reachable product locations outward from those combinations. The
 * combined automaton takes all component variables and functions, and the conjunction of their
 * initial-state restrictions. It is wrapped in a new composition that gives each distinct edge
 * label of the product a sync vector of its own. Everything else in the network is copied
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
	[Export(typeof(IComponent))]
	public sealed class CompositionFlatteningConversion : ModelConversion<NSHAModel>
	{
		public override Guid Id => AutomatonComponents.CompositionFlatteningConversion;

		public override string Name => "NSHA → SHA";

		public override Guid SourceFormalism => AutomatonComponents.NSHAModellingFormalism;

		public override IEnumerable<Guid> GetSourceRestrictions(IParameterObject conversionParameters)
			=> Enumerable.Empty<Guid>();

		public override Guid TargetFormalism => AutomatonComponents.NSHAModellingFormalism;

		public override IEnumerable<Guid> GetTargetRestrictions(IParameterObject conversionParameters)
			=> Enumerable.Empty<Guid>();

		protected override string ConversionStatusString
			=> "Flattening the automata network...";

		protected override IModel[] Convert(NSHAModel source, OperationState operationState, IErrorHandler errors)
		{
			var network = source.AutomataNetwork;
			var composition = network.AutomataComposition;
			var automataRefs = composition.Automata;
			// A network with one automaton is returned as is; only the product construction below
			// needs two or more.
			if (automataRefs.Length == 1) return new[] { source };// Already flat.

			var initialCombinations = new List<Location[]>();
			// One index per automaton into its InitialLocations array; all start at 0, so the
			// first combination uses each automaton's first initial location.
			var initialLocationLinearCounter = new int[automataRefs.Length];

			// The do-while records the starting combination before advancing, so each automaton
			// must have at least one initial location. The upper bound passed per position is
			// Length - 1; for automata with 2 and 3 initial locations the bounds are 1 and 2.
			do
			{
				var initComb = new Location[automataRefs.Length];
				for (var i = 0; i < initComb.Length; i++)
					initComb[i] = automataRefs[i].Automaton.InitialLocations[initialLocationLinearCounter[i]];

				initialCombinations.Add(initComb);
			}
			while (Utilities.IncrementCombination(initialLocationLinearCounter, i => automataRefs[i].Automaton.InitialLocations.Length - 1));

			var exploration = ExploreParallel(
				automataRefs.Length,
				automataRefs.SelectMany(ar => ar.Automaton.Locations),
				initialCombinations,
				composition.Synchronisations,
				composition.Automata.SelectArray(ar => ar.InputEnabledLabels),
				network.ModelType == ModelType.CTMC || network.ModelType == ModelType.CTMDP);

			var combinedName = composition.Automata.Select(ar => ar.Automaton.Name).Implode(" || ");
			var combinedVariables = automataRefs.SelectMany(ar => ar.Automaton.Variables).ToArray();
			var combinedInitialStates = new CommentedExpression(
				NormalForms.ImplodeCNF(automataRefs.Select(ar => ar.Automaton.InitialStatesRestriction.Expression)), null);
			var combinedFunctions = automataRefs.SelectMany(ar => ar.Automaton.Functions).ToArray();
			var location = AggregateLocation.Create(automataRefs.SelectArray(ar => (ILocation)ar.Automaton.SourceLocation));

			var combinedAutomaton = new Automaton(
				combinedName,
				combinedVariables,
				combinedInitialStates,
				exploration.Item1,
				exploration.Item2,
				combinedFunctions,
				location);

			// Collects every distinct non-null label on the product's edges. Each one gets a sync
			// vector mapping the label to itself, so it is still exposed by the single-member
			// composition.
			var combinedLabels = combinedAutomaton.Locations.SelectMany(l => l.Edges.Select(e => e.Label)).Where(l => l != null).Distinct().ToArray();
			var combinedSync = combinedLabels.SelectArray(el
				=> new SyncVector(new[] { el }, el, el.Location));

			var newComposition = new AutomataComposition(
				new[] { new AutomataComposition.AutomatonReference(combinedAutomaton, new EdgeLabel[0], location) },
				combinedSync,
				composition.Location,
				composition.Comment);

			var newNetwork = new AutomataNetwork(
				network.JaniVersion,
				network.Name,
				network.Metadata,
				network.ModelType,
				network.Features,
				combinedLabels,
				network.Constants,
				network.GlobalVariables,
				network.InitialStatesRestriction,
				network.Datatypes,
				network.GlobalFunctions,
				network.Properties,
				newComposition,
				network.Location);

			return new IModel[]
			{
				new NSHAModel(
					newNetwork,
					null,
					source.OriginalDocument,
					source.Restrictions,
					source.Tags)
			};
		}

		/// <summary>
		/// Numbers every component location, then explores product locations breadth-first from the
		/// initial combinations. A product location is keyed by the array of its components'
		/// location numbers. Returns all product locations paired with the initial ones.
		/// </summary>
		private static Pair<Location[], Location[]> ExploreParallel(
			int componentCount,
			IEnumerable<Location> locations,
			IEnumerable<Location[]> initialCombinations,
			SyncVector[] syncs,
			EdgeLabel[][] inputEnabledLabels,
			bool multiplyRates)
		{
			var locToNum = new Dictionary<Location, int>();
			var numToLoc = new List<Location>();

			// A location reachable through several sequences keeps its first number only; Add
			// would throw on a repeat.
			foreach (var l in locations)
				if (!locToNum.ContainsKey(l))
				{
					locToNum.Add(l, numToLoc.Count);
					numToLoc.Add(l);
				}

			// Keys are compared by content, not by reference, so freshly built arrays find
			// existing entries.
			var newLocations = new Dictionary<int[], Location>(new IntArrayEqualityComparer());

			// Creates the product location, naming it by joining component names with " || ", and
			// registers it. Dictionary.Add throws on an existing key, so callers must check first.
			Func<int[], Location> getNewLocation = ilc =>
			{
				var p = new Location(ilc.Select(ln => numToLoc[ln].Name).Implode(" || "),
					ilc.SelectArray(ln => numToLoc[ln].Label),
					AggregateLocation.Create(ilc.SelectArray(ln => numToLoc[ln].SourceLocation)));
				newLocations.Add(ilc, p);
				return p;
			};

			// This is a lazy query. It is enumerated twice, once here and once for the queue, and
			// each pass builds new arrays; the content comparer makes both sets of arrays address
			// the same entries.
			var initialLocations = initialCombinations
				.Select(lcp => lcp.SelectArray(loc => locToNum[loc]));

			var newInitialLocations = initialLocations
				.Select(ilc => getNewLocation(ilc))
				.ToArray();

			var locationAgenda = new Queue<int[]>(initialLocations);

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
						var ilc2 = locComb.SelectArray(loc => locToNum[loc]);

						if (newLocations.ContainsKey(ilc2)) return newLocations[ilc2];
						else
						{
							locationAgenda.Enqueue(ilc2);
							return getNewLocation(ilc2);
						}
					},
					null,
					multiplyRates);
			}

			return Pair.Create(newLocations.SelectArray(kvp => kvp.Value), newInitialLocations);
		}

		private sealed class IntArrayEqualityComparer : IEqualityComparer<int[]>
		{
			public bool Equals(int[] x, int[] y)
			{
				if (x == y) return true;
				else if (x == null || y == null || x.Length != y.Length) return false;
				for (var i = 0; i < x.Length; i++)
					if (x[i] != y[i]) return false;
				return true;
			}

			/// <summary>
			/// Each step multiplies by 31 before adding, so order matters: [1,2] and [2,1] hash
			/// differently. Arithmetic wraps on overflow in the default unchecked context.
			/// </summary>
			public int GetHashCode(int[] obj)
			{
				var seed = 274865830;
				foreach (var item in obj) seed = seed * 31 + item;
				return seed;
			}
		}
	}
}
