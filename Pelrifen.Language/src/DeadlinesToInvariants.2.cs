/*
 * Turns the deadlines attached to edges of an automata network into invariants that stop time from
 * passing. TransformDeadline negates one deadline, checks that it is a clock constraint and
 * rebuilds it in disjunctive normal form. TransformDeadlinesToInvariants runs TransformDeadline
 * over every edge, then rewrites each automaton through TransformAutomaton, which adds an integer
 * variable holding the number of the current location. In a single automaton, every edge invariant
 * joins the time progress condition of its location. With several automata, invariants on
 * synchronising labels are lifted into per-label global conditions and combined per
 * synchronisation vector into one invariant held by an extra automaton, and the variables those
 * invariants read become global with constant initial values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Automaton;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
	internal static class DeadlinesToInvariants
	{
		/// <summary>
		/// Returns the invariant for one deadline, or null after reporting through errors. The
		/// parsed negation has a clock-free part and a list of conjunctions. The result ORs that
		/// clock-free part with one term per conjunction, each term being the conjunction's own
		/// clock-free part ANDed with its atomic constraints. The first unsupported constraint
		/// abandons the whole deadline.
		/// </summary>
		public static Expression TransformDeadline(Expression deadline, ComponentErrorHandler errors)
		{
			// Time may pass only while the deadline is not yet met, so the invariant is built from
			// the negation; a null result means the negation is not a clock constraint.
			var negatedDeadline = ClockConstraint.Parse(new BooleanNot(deadline, deadline.Location));
			if (negatedDeadline == null)
			{
				errors(System.String.Empty, "Invalid deadline: not a clock constraint.", Severity.Error, deadline.Location);
				return null;
			}			
			var dnfExpression = negatedDeadline.ClockFreeConstraint;
			foreach (var conjunction in negatedDeadline.ClockConstraints)
			{
				var conjunctionExpression = conjunction.ClockFreeConstraint;
				foreach (var atomicConstraint in conjunction.ClockConstraints)
				{
					// Only single-clock comparisons are rewritten; constraints on two clocks pass
					// through unchanged.
					if (atomicConstraint.ClockTwo == null)
						switch (atomicConstraint.Operator)
						{
							// A strict upper bound "x < c" in the negated deadline is turned into
							// "x <= c", so time may pass until the clock reaches the bound.
							case ComparisonOperator.LessThan:
								AtomicClockConstraint flippedAtomicConstraint = new AtomicClockConstraint(atomicConstraint.ClockFreeConstraint, atomicConstraint.ClockOne, atomicConstraint.ClockTwo, ComparisonOperator.LessThanOrEqual, atomicConstraint.Value, atomicConstraint.Location);
								conjunctionExpression = new BooleanAnd(conjunctionExpression, flippedAtomicConstraint.ToExpression());
								break;
							// Returning null here abandons the deadline, and the caller then fails
							// the whole transformation.
							case ComparisonOperator.LessThanOrEqual:
								errors(System.String.Empty, "Less-than-or-equal clock comparisons in deadlines are not allowed.", Severity.Error, atomicConstraint.Location);
								return null;
							case ComparisonOperator.Equal:
								errors(System.String.Empty, "Equality clock comparisons in deadlines are not supported.", Severity.Error, atomicConstraint.Location);
								return null;
							// Any other operator keeps the atomic constraint as it is.
							default:
								conjunctionExpression = new BooleanAnd(conjunctionExpression, atomicConstraint.ToExpression());
								break;
						}
					else
						conjunctionExpression = new BooleanAnd(conjunctionExpression, atomicConstraint.ToExpression());
				}
				// For example, a conjunction holding only x < 5 with clock-free part g adds the
				// term g AND x <= 5 to the disjunction.
				dnfExpression = new BooleanOr(dnfExpression, conjunctionExpression);
			}
			return dnfExpression.Optimize();
		}
		
		/// <summary>
		/// Returns the rewritten network, or null when a deadline is invalid, when a vector mixes
		/// sync modes, or when cancellation was requested. deadlines must hold an entry for every
		/// edge of every automaton, and reverseEdgeLabels one for every label used in a vector,
		/// because both are read with indexers. operationState is marked completed on every exit,
		/// including exceptions.
		/// </summary>
		public static AutomataNetwork TransformDeadlinesToInvariants(this AutomataNetwork network, Dictionary<Edge, Expression> deadlines, Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels, OperationState operationState, ComponentErrorHandler errors)
		{
			try
			{
				// transform the negated deadlines into invariants and transform constrained variables if needed
				var transformedDeadlines = new Dictionary<Edge, Expression>(deadlines.Count);
				// Every deadline is transformed before giving up, so all invalid deadlines are
				// reported in one pass.
				bool anyErrors = false;
				foreach (var deadline in deadlines)
				{
					var transformedDeadline = DeadlinesToInvariants.TransformDeadline(deadline.Value, errors);
					if (transformedDeadline == null)
						anyErrors = true;
					else
						transformedDeadlines.Add(deadline.Key, transformedDeadline);
				}
				if (anyErrors)
					return null;
				
				// Cancellation is checked only here, after the deadline pass and before any
				// automaton is rebuilt.
				if (operationState.CancellationToken.IsCancellationRequested)
					return null;
	
				// obtain the transformed automata
	
				AutomataComposition.AutomatonReference[] transformedAutomata;
				SyncVector[] transformedSynchronisations;
				
				IEnumerable<VariableSymbol> newGlobalVariables;
				IReadOnlyDictionary<VariableSymbol, Expression> newInitialValues;
				
				// A single automaton has no synchronisation partners, so the flat transform keeps
				// every edge invariant local and the vectors are reused unchanged.
				if (network.AutomataComposition.Automata.Length == 1)
				{
					ConvertedAutomatonInfo convertedFlatAutomaton = DeadlinesToInvariants.TransformFlatAutomaton(network.AutomataComposition.Automata[0], transformedDeadlines);
	
					transformedAutomata = new[] { convertedFlatAutomaton.Automaton };
					transformedSynchronisations = network.AutomataComposition.Synchronisations;
					
					newGlobalVariables = convertedFlatAutomaton.NewGlobalVariables;
					newInitialValues = convertedFlatAutomaton.NewGlobalInitialValues;
				}
				else
				{
					ConvertedAutomatonInfo[] convertedAutomata = network.AutomataComposition.Automata.SelectArray(
						(ar, i) => {
							// Position i of each vector belongs to automaton i. Collecting those
							// positions gives the actions this automaton joins, with null marking
							// vectors it stays out of.
							var acts = new HashSet<EdgeLabel>(network.AutomataComposition.Synchronisations.Select(sv => sv.Labels[i]));
							acts.Remove(null);
							return DeadlinesToInvariants.TransformCompositionalAutomaton(ar, transformedDeadlines, acts);
						}
					);
	
					BooleanValue falseValue = new BooleanValue(false, network.Location);
					BooleanValue trueValue = new BooleanValue(true, network.Location);
	
					// One implication per vector: when every participating automaton is in a
					// location that enables its label, the combined invariant must hold.
					Expression[] newGlobalInvariants = new Expression[network.AutomataComposition.Synchronisations.Length];
					for (int i = 0; i < network.AutomataComposition.Synchronisations.Length; i++)
					{
						var sv = network.AutomataComposition.Synchronisations[i];
					
						// All non-null labels of a vector must share one sync mode, and the first
						// label seen fixes it.
						SyncMode? syncMode = null;
						foreach (var syncLabel in sv.Labels)
							if (syncLabel != null)
							{
								var edgeLabel = reverseEdgeLabels[syncLabel];
								if (!syncMode.HasValue)
									syncMode = edgeLabel.Item1.SyncMode;
								else if (edgeLabel.Item1.SyncMode != syncMode)
								{
									errors(System.String.Empty, "Only actions of the same type may synchronise.", Severity.Error, sv.SourceLocation);
									return null;
								}
							}
						
						// A vector with no labels, or with plain actions, throws instead of
						// reporting; the finally block still runs.
						if (!syncMode.HasValue || syncMode == SyncMode.Plain)
							throw new ErrorException(System.String.Empty, "Invalid synchronisation.", sv.SourceLocation);
									
						Expression[] enabling = new Expression[convertedAutomata.Length];
						Expression[] invariants = new Expression[convertedAutomata.Length];
						for (int j = 0; j < convertedAutomata.Length; j++)
						{
							// An automaton that does not take part contributes the neutral element
							// of the combining operator: false for the disjunction used by patient
							// mode, true for the conjunction used otherwise, so it leaves the
							// result unchanged. The same value stands in when a participant has no
							// global invariant for the label.
							var invariantTrue = syncMode == SyncMode.PelrifenPatient ? falseValue : trueValue;
							if (sv.Labels[j] == null)
							{
								enabling[j] = trueValue;
								invariants[j] = invariantTrue;
							}
							else
							{
								// A participating label with no enabling condition gets false,
								// which makes the enabling conjunction false, so the implication
								// places no constraint.
								enabling[j] = convertedAutomata[j].EnablingConditions.ContainsKey(sv.Labels[j]) ? convertedAutomata[j].EnablingConditions[sv.Labels[j]] : falseValue;
								invariants[j] = convertedAutomata[j].GlobalInvariants.ContainsKey(sv.Labels[j]) ? convertedAutomata[j].GlobalInvariants[sv.Labels[j]] : invariantTrue;
							}
						}										
						// Patient mode needs only one participant's invariant to hold, while other
						// modes need all of them. For example, with enabling conditions E1, E2 and
						// invariants I1, I2, patient mode gives E1 && E2 -> I1 || I2.
						newGlobalInvariants[i] = Implication.Create(enabling.ImplodeCNF(), syncMode == SyncMode.PelrifenPatient ? invariants.ImplodeDNF() : invariants.ImplodeCNF());
					}
					Expression newGlobalInvariant = newGlobalInvariants.ImplodeCNF(network.Location).Optimize();
					
					transformedAutomata = convertedAutomata.SelectArray(cai => cai.Automaton);
					transformedSynchronisations = network.AutomataComposition.Synchronisations;
					
					newGlobalVariables = new HashSet<VariableSymbol>();
					newInitialValues = new Dictionary<VariableSymbol, Expression>();
					// Dictionary.Add throws if two automata give an initial value for the same
					// variable.
					foreach (var cai in convertedAutomata)
					{
						((HashSet<VariableSymbol>)newGlobalVariables).UnionWith(cai.NewGlobalVariables);
						foreach (var kvp in cai.NewGlobalInitialValues)
							((Dictionary<VariableSymbol, Expression>)newInitialValues).Add(kvp.Key, kvp.Value);
					}
					
					// A global invariant that is trivially true needs no extra automaton.
					if (!BooleanValue.True.Equals(newGlobalInvariant))
					{			
						// create a newAutomaton for the global invariant
						Location loc = new Location("GlobalInvariant", null, newGlobalInvariant.Location, null);
						// The single location has no edges and no assignments, and the global
						// invariant is its time progress condition, so time can pass only while
						// the invariant holds.
						loc.Finalize(new CommentedExpression(newGlobalInvariant), Assignments.None, new Edge[0]);
						
						Location[] constraintLocations = new Location[] { loc };
						Automaton.Automaton newAutomaton = new Automaton.Automaton("GlobalInvariant", new VariableSymbol[] { }, new CommentedExpression(trueValue), constraintLocations, constraintLocations, new UserDefinedFunctionSymbol[0], network.Location);
	
						// add it to the LST automata
						transformedAutomata = transformedAutomata.Append(new AutomataComposition.AutomatonReference(newAutomaton, new EdgeLabel[0], newAutomaton.SourceLocation));
	
						// add nulls to the synchronisation vectors
						transformedSynchronisations = network.AutomataComposition.Synchronisations.SelectArray(sv => new SyncVector(sv.Labels.Append((EdgeLabel)null), sv.Result, sv.SourceLocation, sv.Comment));
					}
				}
				
				VariableSymbol[] transformedGlobalVariables = network.GlobalVariables;
				CommentedExpression transformedInitialStatesRestriction = network.InitialStatesRestriction;
				
				// The casts hold because both branches create these collections as HashSet and
				// Dictionary.
				if (newGlobalVariables.Any())
				{
					HashSet<VariableSymbol> actuallyNewGlobalVariables = (HashSet<VariableSymbol>)newGlobalVariables;
					// Variables that are already global, such as globals read by deadlines, are
					// removed so they are neither declared twice nor given a second initial
					// equality.
					actuallyNewGlobalVariables.ExceptWith(transformedGlobalVariables);
					
					transformedGlobalVariables = transformedGlobalVariables.Concat(actuallyNewGlobalVariables);
					// Each newly global variable is fixed to its recorded initial value by an
					// equality ANDed onto the network's initial restriction; the indexer requires
					// an entry in newInitialValues for every such variable.
					transformedInitialStatesRestriction = new CommentedExpression(new BooleanAnd(transformedInitialStatesRestriction.Expression, actuallyNewGlobalVariables.Select(ngv => new Equal(new VariableReference(ngv, newInitialValues[ngv].Location), newInitialValues[ngv], newInitialValues[ngv].Location)).ImplodeCNF(), transformedInitialStatesRestriction.SourceLocation), transformedInitialStatesRestriction.SourceLocation, transformedInitialStatesRestriction.Comment);
				}
	
				operationState.Progress = 1.0f;
				return new AutomataNetwork(network.JaniVersion, network.Name, network.Metadata, network.ModelType, network.Features, network.EdgeLabels, network.Constants, transformedGlobalVariables, transformedInitialStatesRestriction, network.Datatypes, network.GlobalFunctions, network.Properties,
				                           new AutomataComposition(transformedAutomata, transformedSynchronisations, network.AutomataComposition.Location, network.AutomataComposition.Comment), network.Location);
			}
			finally
			{
				// Runs on null returns and exceptions as well as on success.
				operationState.MarkCompleted();
			}
		}
		
		/// <summary>
		/// Result of rewriting one automaton: the rewritten reference, the lifted invariants and
		/// enabling conditions keyed by label, and the variables that must become global together
		/// with their initial values.
		/// </summary>
		private struct ConvertedAutomatonInfo
		{
			public AutomataComposition.AutomatonReference Automaton;
			public Dictionary<EdgeLabel, Expression> GlobalInvariants;
			public Dictionary<EdgeLabel, Expression> EnablingConditions;
			
			public HashSet<VariableSymbol> NewGlobalVariables;
			public Dictionary<VariableSymbol, Expression> NewGlobalInitialValues;
		}
		
		private static ConvertedAutomatonInfo TransformFlatAutomaton(AutomataComposition.AutomatonReference ar, Dictionary<Edge, Expression> transformedDeadlines)
		{
			// Flat mode: every edge invariant stays local to its location.
			return TransformAutomaton(ar, transformedDeadlines, null, false);
		}

		private static ConvertedAutomatonInfo TransformCompositionalAutomaton(AutomataComposition.AutomatonReference ar, Dictionary<Edge, Expression> transformedDeadlines, HashSet<EdgeLabel> synchronisingActions)
		{
			// Compositional mode: edges whose label is in synchronisingActions have their
			// invariants lifted; other edges keep them local.
			return TransformAutomaton(ar, transformedDeadlines, synchronisingActions, true);
		}
		
		/// <summary>
		/// Copies every location and numbers the copies 0, 1, 2 and so on in enumeration order.
		/// Each copy assigns its number to the link variable as a transient value, so the global
		/// conditions can test which location this automaton is in.
		/// </summary>
		private static ConvertedAutomatonInfo TransformAutomaton(AutomataComposition.AutomatonReference ar, Dictionary<Edge, Expression> transformedDeadlines, HashSet<EdgeLabel> synchronisingActions, bool compositional)
		{
			Dictionary<EdgeLabel, Expression> newGlobalInvariants = new Dictionary<EdgeLabel, Expression>();
			Dictionary<EdgeLabel, Expression> newEnablingConditions = new Dictionary<EdgeLabel, Expression>();
			
			// create link clock
			VariableSymbol linkClock = new VariableSymbol(ar.Automaton.Name + "_location", IntegerType.Instance, true, ar.Automaton.SourceLocation);
			
			// The link variable always becomes global, because the lifted conditions that test it
			// are evaluated outside this automaton.
			HashSet<VariableSymbol> newGlobalVariables = new HashSet<VariableSymbol>() { linkClock };

			BooleanValue trueValue = new BooleanValue(true, ar.Location);

			// Input-enabled labels count as enabled in every location, so their condition is true
			// and the ReferenceEquals test below keeps later edges from changing it.
			foreach (var label in ar.InputEnabledLabels)
				newEnablingConditions.Add(label, trueValue);

			int id = 0;
			Dictionary<Location, Pair<Location, int>> locMap = new Dictionary<Location, Pair<Location, int>>(); 
			// All copies are created first, so the rebuilt edges can point to any target location
			// whatever the order.
			foreach (var oldLocation in ar.Automaton.Locations)
				locMap.Add(oldLocation, Pair.Create(new Location(oldLocation.Name, oldLocation.Label, oldLocation.SourceLocation), id++));

			foreach (var oldLocation in ar.Automaton.Locations)
			{
				var linkClockReference = new VariableReference(linkClock, oldLocation.SourceLocation);
				
				var locationValue = new NumericValue(locMap[oldLocation].Item2, oldLocation.SourceLocation);
				
				// update the location to account for the link clock value being equal to the location id
				Edge[] newEdges = new Edge[oldLocation.Edges.Length];
				List<Expression> locationInvariants = new List<Expression>();
				for (int i = 0; i < oldLocation.Edges.Length; i++)
				{
					var edge = oldLocation.Edges[i];
										
					// The indexer throws if an edge has no entry, so every edge needs a
					// transformed deadline, even if it is just true.
					var oldEdgeInvariant = transformedDeadlines[edge];

                    // update the destinations
					Destination[] newDestinations = edge.Destinations.SelectArray(
						dest => new Destination(locMap[dest.TargetNode].Item1, dest.Probability, dest.Assignments, dest.SourceLocation, dest.Comment));
					newEdges[i] = new Edge(edge.Label, edge.Rate, edge.Guard, newDestinations, edge.SourceLocation, edge.Comment);

					// An invariant stays local when the transform is not compositional, or when
					// the label is not among the synchronising actions.
					if (!(compositional && (synchronisingActions == null || synchronisingActions.Contains(edge.Label))))
					{
						// simply add the local invariant to the location invariants if it is not trivial
						if (!BooleanValue.True.Equals(oldEdgeInvariant))
							locationInvariants.Add(oldEdgeInvariant);
					}
					else
					{
						// Per label, the enabling condition is the disjunction of the link tests
						// of its locations; for a label on edges in locations 0 and 2, it becomes
						// (link == 0) || (link == 2).
						var equalExpression = new Equal(linkClockReference, locationValue, oldLocation.SourceLocation);
						if (!BooleanValue.True.Equals(oldEdgeInvariant))
						{
							// Variables read by a lifted invariant must become global, because the
							// invariant is evaluated outside this automaton.
							newGlobalVariables.UnionWith(oldEdgeInvariant.Descendants.OfType<VariableReference>().Select(vr => vr.Variable));
							
							// Per label, the lifted invariant is the conjunction, over all edges
							// with that label, of (link == location number) -> invariant.
							var globalInvariantConjunction = Implication.Create(equalExpression, oldEdgeInvariant);
							if (newGlobalInvariants.ContainsKey(edge.Label))
								newGlobalInvariants[edge.Label] = new BooleanAnd(newGlobalInvariants[edge.Label], globalInvariantConjunction);
							else
								newGlobalInvariants[edge.Label] = globalInvariantConjunction;
						}
						
						// add the transformed edge enabling condition
						if (!newEnablingConditions.ContainsKey(edge.Label))
							newEnablingConditions.Add(edge.Label, equalExpression);
						else if (!Object.ReferenceEquals(newEnablingConditions[edge.Label], trueValue))
							newEnablingConditions[edge.Label] = new BooleanOr(newEnablingConditions[edge.Label], equalExpression);
					}
				}
				
				// add the local invariants to the time progress condition, if there are any local constraints
				CommentedExpression locationTimeProgress = oldLocation.TimeProgress;
				
				if (locationInvariants.Count != 0)
				{
					// Several edges' invariants are joined by conjunction: time may pass only while
					// every edge's deadline still allows it.
					Expression locationInvariant = locationInvariants.ImplodeCNF();
					locationTimeProgress = new CommentedExpression(new Expression[] { locationTimeProgress.Expression, locationInvariant }.ImplodeCNF(), locationTimeProgress.SourceLocation, locationTimeProgress.Comment);
				}
				
				// The location's number is appended to the existing transient values as the value
				// of the link variable.
				Assignment[] newTransientValues = oldLocation.TransientValues.Append(new Assignment(linkClockReference, locationValue, 0, oldLocation.SourceLocation));
				
				var pair = locMap[oldLocation];
				// Completes the copy created earlier with its time progress condition, transient
				// values and rebuilt edges.
				pair.Item1.Finalize(locationTimeProgress, newTransientValues, newEdges);
			}

			// get initial values to initialise clock variables
			CommentedExpression initialStatesRestriction;
			// A null restriction is replaced by true, so the code below can always read its
			// expression.
			IReadOnlyDictionary<VariableSymbol, Expression> initialValues = ar.Automaton.GetInitialValues(out initialStatesRestriction);
			if (initialStatesRestriction == null)
				initialStatesRestriction = new CommentedExpression(new BooleanValue(true, ar.Automaton.InitialStatesRestriction.SourceLocation));

			// Used below to reject a variable that is both read by this restriction and moved to
			// global scope.
			HashSet<VariableSymbol> variablesUsedInInitialStates = new HashSet<VariableSymbol>(initialStatesRestriction.Expression.Descendants.OfType<VariableReference>().Select(vr => vr.Variable));
			
			Dictionary<VariableSymbol, Expression> newInitialValues = new Dictionary<VariableSymbol, Expression>() { { linkClock, new NumericValue(0, linkClock.Location) } };
			
			// update variables
			List<VariableSymbol> newLocalVariables = new List<VariableSymbol>(ar.Automaton.Variables.Length);
			List<Expression> newLocalInitialvalues = new List<Expression>(ar.Automaton.Variables.Length);
			foreach (var variable in ar.Automaton.Variables)
			{
				// initialValues must hold an entry for every local variable; a null value means no
				// initial value was given.
				Expression liv = initialValues[variable];
				// A variable that moves to global scope leaves the local list, and its constant
				// initial value, if any, goes to newInitialValues for the network-level
				// restriction.
				if (newGlobalVariables.Contains(variable))
				{
					if (variablesUsedInInitialStates.Contains(variable))
						throw new ErrorException(System.String.Empty, "Use of variable \"" + variable.Name + "\" in initial values is not supported because it is also used in deadlines.", initialStatesRestriction.SourceLocation);
					
                    if (liv != null)
					{
						if (!liv.IsConstant)
							throw new ErrorException(System.String.Empty, "The initial value of variable \"" + variable.Name + "\" must be a constant expression because the variable is also used in deadlines.", liv.Location);
						
						newInitialValues.Add(variable, initialValues[variable]);
					}
					continue;
				}
				
				// The two lists grow together, so index i in one matches index i in the other when
				// the restriction below is built.
				newLocalVariables.Add(variable);
				newLocalInitialvalues.Add(liv);
			}
			
			// create new initial states restriction
			CommentedExpression initialRestiction = new CommentedExpression(
				newLocalInitialvalues.Select((liv, i) => liv == null ? null : new Equal(
					new VariableReference(newLocalVariables[i], liv.Location),
			        liv, liv.Location)).Where(eq => eq != null).Concat(new[]{initialStatesRestriction.Expression}).ImplodeCNF(),
				ar.Automaton.InitialStatesRestriction.SourceLocation,
				ar.Automaton.InitialStatesRestriction.Comment);
				
			// create new LST automaton
			Automaton.Automaton convertedAutomaton = new Automaton.Automaton(ar.Automaton.Name,
			                                                                 newLocalVariables.ToArray(),
			                                                                 initialRestiction,
			                                                                 locMap.Values.SelectArray(p => p.Item1),
			                                                                 ar.Automaton.InitialLocations.SelectArray(il => locMap[il].Item1),
			                                                                 ar.Automaton.Functions,
			                                                                 ar.Automaton.SourceLocation,
			                                                                 ar.Automaton.Comment);

			return new ConvertedAutomatonInfo { Automaton = new AutomataComposition.AutomatonReference(convertedAutomaton, ar.InputEnabledLabels, ar.Location, ar.Comment),
												NewGlobalInitialValues = newInitialValues,
			                           			GlobalInvariants = newGlobalInvariants, EnablingConditions = newEnablingConditions,
				                       			NewGlobalVariables = newGlobalVariables};
		}
	}
}
