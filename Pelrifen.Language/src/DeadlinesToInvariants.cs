/*
 * Rewrites edge deadlines of an automata network into time-progress conditions and invariants.
 * TransformDeadlinesToInvariants first turns each deadline into a clock condition through
 * TransformDeadline. It then passes every automaton through TransformAutomaton, which copies and
 * numbers the locations and tracks the current one in a new integer variable. For each edge, the
 * deadline either joins its location's time progress or, for an action shared through
 * synchronisation vectors, is recorded per label as an invariant and an enabling condition. In a
 * composition those per-label parts are joined into one global invariant, held as the time
 * progress of an added automaton, and variables moved to global scope are added to the network
 * together with their initial values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Automaton;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language {
	internal static class DeadlinesToInvariants {
		/// <summary>
		/// Returns the negated deadline as a clock condition in disjunctive form, with single-clock
		/// strict less-than bounds closed to non-strict ones, or null after reporting an error.
		/// Single-clock less-than-or-equal and equal comparisons in the negation are rejected;
		/// other operators and comparisons between two clocks pass through unchanged.
		/// </summary>
		public static Expression TransformDeadline(Expression deadline, ComponentErrorHandler errors) {
			// The deadline is negated before parsing; parsing returns null when the result is not
			// a clock constraint, and that is reported as an invalid deadline.
			var clockConstraint = ClockConstraint.Parse(new BooleanNot(deadline, deadline.Location), false);

			if (clockConstraint == null) {
				errors(string.Empty, "Invalid deadline: not a clock constraint.", Severity.Error, deadline.Location);
				return null;
			}

			// The clock-free part is the first disjunct, and each convex clause below is OR-ed
			// onto it.
			Expression newExpression = clockConstraint.ClockFreeConstraint;

			foreach (ConvexClockConstraint dnfClause in clockConstraint.ClockConstraints) {
				// Each clause starts from its own clock-free part, and its clock comparisons are
				// AND-ed onto it one by one.
				Expression cnfClause = dnfClause.ClockFreeConstraint;

				foreach (AtomicClockConstraint admittedLessThanConstraint in dnfClause.ClockConstraints) {
					if (admittedLessThanConstraint.ClockTwo == null) {
						switch (admittedLessThanConstraint.Operator) {
							case ComparisonOperator.LessThan: {
								// A strict less-than becomes a non-strict less-than with the same
								// bound and clock. For example, x < 5 becomes x <= 5.
								var newAdmittedLessThanConstraint = new AtomicClockConstraint(admittedLessThanConstraint.ClockFreeConstraint, admittedLessThanConstraint.ClockOne, admittedLessThanConstraint.ClockTwo, ComparisonOperator.LessThanOrEqual, admittedLessThanConstraint.Value, admittedLessThanConstraint.Location);
								cnfClause = BooleanAnd.Combine(cnfClause, newAdmittedLessThanConstraint.ToExpression());
							} break;
							// Returning here abandons the whole deadline, so only the first
							// offending comparison in a deadline is reported.
							case ComparisonOperator.LessThanOrEqual:
								errors(string.Empty, "Less-than-or-equal clock comparisons in deadlines are not allowed.", Severity.Error, admittedLessThanConstraint.Location);
								return null;
							case ComparisonOperator.Equal:
								errors(string.Empty, "Equality clock comparisons in deadlines are not supported.", Severity.Error, admittedLessThanConstraint.Location);
								return null;
							default:
								cnfClause = BooleanAnd.Combine(cnfClause, admittedLessThanConstraint.ToExpression());
								break;
						}
					}
					else {
						// Comparisons between two clocks are kept as they are, whatever their
						// operator.
						cnfClause = BooleanAnd.Combine(cnfClause, admittedLessThanConstraint.ToExpression());
					}
				}

				newExpression = BooleanOr.Combine(newExpression, cnfClause);
			}

			return newExpression.Optimize();
		}

		/// <summary>
		/// Returns the rewritten network, or null if any deadline is invalid, if the labels of one
		/// synchronisation vector mix sync modes, or if cancellation was requested. Every edge of
		/// every automaton needs an entry in deadlines, because TransformAutomaton looks each edge
		/// up by key.
		/// </summary>
		public static AutomataNetwork TransformDeadlinesToInvariants(this AutomataNetwork network, Dictionary<Edge, Expression> deadlines, Dictionary<EdgeLabel, Pair<PelrifenEdgeLabel, SyncRole>> reverseEdgeLabels, OperationState operationState, ComponentErrorHandler errors) {
			try {
				var transformedDeadlines = new Dictionary<Edge, Expression>(deadlines.Count);

				bool hasErrors = false;

				// All deadlines are transformed before the error check, so each invalid one gets
				// its own report instead of the loop stopping at the first.
				foreach (var pair in deadlines) {
					Expression transformed = TransformDeadline(pair.Value, errors);

					if (transformed == null) {
						hasErrors = true;
					}
					else {
						transformedDeadlines.Add(pair.Key, transformed);
					}
				}

				if (hasErrors) {
					return null;
				}

				// Cancellation is checked only here, after the deadlines are translated and before
				// any automaton is rebuilt.
				if (operationState.CancellationToken.IsCancellationRequested) {
					return null;
				}

				HashSet<VariableSymbol> newGlobalVariables;
				Dictionary<VariableSymbol, Expression> newInitialValues;
				AutomataComposition newComposition;

				// A single automaton has nothing to synchronise with, so all of its deadlines are
				// conjoined into local time progress and no global invariant is built.
				if (network.AutomataComposition.Automata.Length == 1) {
					var convertedInfo = TransformFlatAutomaton(network.AutomataComposition.Automata[0], transformedDeadlines);

					newComposition = new AutomataComposition(
						new[] { convertedInfo.Automaton },
						network.AutomataComposition.Synchronisations,
						network.AutomataComposition.Location,
						network.AutomataComposition.Comment
						);

					newGlobalVariables = convertedInfo.NewGlobalVariables;
					newInitialValues = convertedInfo.NewGlobalInitialValues;
				}
				else {
					// For automaton i, the labels it contributes at position i of any
					// synchronisation vector are the actions whose deadlines go into the global
					// invariant; null entries mark vectors it doesn't take part in and are
					// removed.
					var convertedInfos = network.AutomataComposition.Automata.SelectArray((ar, i) => {
						var actionsWithDeadlines = new HashSet<EdgeLabel>(network.AutomataComposition.Synchronisations.Select(sv => sv.Labels[i]));
						actionsWithDeadlines.Remove(null);
						return TransformCompositionalAutomaton(ar, transformedDeadlines, actionsWithDeadlines);
					});

					var falseConstant = new BooleanValue(false, network.Location);
					var trueConstant = new BooleanValue(true, network.Location);

					var clauses = new Expression[network.AutomataComposition.Synchronisations.Length];

					for (int i = 0; i < network.AutomataComposition.Synchronisations.Length; i++) {
						var sync = network.AutomataComposition.Synchronisations[i];

						// The mode comes from the first non-null label, and every other non-null
						// label must match it; a mismatch reports the error and returns null, with
						// the finally block still marking the operation completed.
						SyncMode? syncMode = null;

						foreach (var label in sync.Labels) {
							if (label != null) {
								if (!syncMode.HasValue) {
									syncMode = reverseEdgeLabels[label].Item1.SyncMode;
								}
								else if (reverseEdgeLabels[label].Item1.SyncMode != syncMode.Value) {
									errors(string.Empty, "Only actions of the same type may synchronise.", Severity.Error, sync.SourceLocation);
									return null;
								}
							}
						}

						// A vector with no participating label, or with mode None, is thrown as
						// an exception instead of being reported.
						if (!syncMode.HasValue || syncMode.Value == SyncMode.None) {
							throw new ErrorException(string.Empty, "Invalid synchronisation.", sync.SourceLocation);
						}

						var clauseParts = new Expression[convertedInfos.Length];
						var clauseInvariants = new Expression[convertedInfos.Length];

						for (int j = 0; j < convertedInfos.Length; j++) {
							// Non-participants get the neutral element of the combining operator:
							// false for patient vectors, whose invariants are OR-ed, and true for
							// the others, whose invariants are AND-ed.
							var defaultInvariant = syncMode == SyncMode.PelrifenPatient ? falseConstant : trueConstant;

							if (sync.Labels[j] == null) {
								clauseParts[j] = trueConstant;
								clauseInvariants[j] = defaultInvariant;
							}
							else {
								var label = sync.Labels[j];
								Expression e;

								// A participant with no edge for the label gets false, which makes
								// the premise of this vector's clause false.
								clauseParts[j] = convertedInfos[j].EnablingConditions.TryGetValue(label, out e) ? e : falseConstant;
								clauseInvariants[j] = convertedInfos[j].GlobalInvariants.TryGetValue(label, out e) ? e : defaultInvariant;
							}
						}

						// Clause i says that if every participant can take its part of the vector,
						// the participants' invariants hold. Example: a patient vector (a, null)
						// where automaton A has enabling condition A_location = 1 and invariant
						// A_location = 1 → d for a gives (A_location = 1 ∧ true) → ((A_location =
						// 1 → d) ∨ false).
						clauses[i] = Implication.Create(NormalForms.ImplodeCNF(clauseParts), syncMode == SyncMode.PelrifenPatient ? NormalForms.ImplodeDNF(clauseInvariants) : NormalForms.ImplodeCNF(clauseInvariants));
					}

					var invariant = NormalForms.ImplodeCNF(clauses, network.Location).Optimize();

					newComposition = new AutomataComposition(
						convertedInfos.SelectArray(cai => cai.Automaton),
						network.AutomataComposition.Synchronisations,
						network.AutomataComposition.Location,
						network.AutomataComposition.Comment
						);

					newGlobalVariables = new HashSet<VariableSymbol>();
					newInitialValues = new Dictionary<VariableSymbol, Expression>();

					// Each automaton contributes its own location variable symbol, created in
					// TransformAutomaton, plus any variables read by its synchronised deadlines.
					foreach (var convertedInfo in convertedInfos) {
						newGlobalVariables.UnionWith(convertedInfo.NewGlobalVariables);

						foreach (var pair in convertedInfo.NewGlobalInitialValues) {
							newInitialValues.Add(pair.Key, pair.Value);
						}
					}

					// A true invariant needs no carrier. Otherwise it becomes the time progress of
					// an added one-location automaton with no edges, so time can pass only while
					// the invariant holds.
					if (!BooleanValue.True.Equals(invariant)) {
						var newActionLocation = new Location("GlobalInvariant", null, invariant.Location);
						newActionLocation.Finalize(new CommentedExpression(invariant), Array.Empty<Assignment>(), Array.Empty<Edge>());
						var newActionLocations = new Location[] { newActionLocation };

						var newActionAutomaton = new Automaton.Automaton("GlobalInvariant", Array.Empty<VariableSymbol>(), new CommentedExpression(trueConstant), newActionLocations, newActionLocations, Array.Empty<UserDefinedFunctionSymbol>(), network.Location);

						var newActionAutomatonReference = new AutomataComposition.AutomatonReference(newActionAutomaton, Array.Empty<EdgeLabel>(), newActionAutomaton.SourceLocation);

						var automata = newComposition.Automata.Append(newActionAutomatonReference);

						// Each vector gets a trailing null so its length matches the new automaton
						// count, which keeps the added automaton out of every synchronisation.
						var syncs = newComposition.Synchronisations.SelectArray(sv => new SyncVector(sv.Labels.Append(null), sv.Result, sv.SourceLocation, sv.Comment));

						newComposition = new AutomataComposition(automata, syncs, newComposition.Location, newComposition.Comment);
					}
				}

				var newVariables = network.GlobalVariables;
				var newRestriction = network.InitialStatesRestriction;

				// The flat path always reports at least its location variable, so this block
				// always runs there.
				if (newGlobalVariables.Count != 0) {
					// Variables that are already global are dropped so they aren't declared twice;
					// only newly global ones with an initial value add an equality to the
					// network's initial-states restriction.
					newGlobalVariables.ExceptWith(newVariables);
					newVariables = newVariables.Concat(newGlobalVariables);
					newRestriction = new CommentedExpression(
						new BooleanAnd(
							newRestriction.Expression,
							newGlobalVariables.Where(ngv => newInitialValues.ContainsKey(ngv)).Select(ngv => new Equal(new VariableReference(ngv, newInitialValues[ngv].Location), newInitialValues[ngv], newInitialValues[ngv].Location)).ImplodeCNF(),
							newRestriction.SourceLocation
							),
						newRestriction.SourceLocation, newRestriction.Comment
						);
				}

				operationState.Progress = 1f;
				return new AutomataNetwork(network.JaniVersion, network.Name, network.Metadata, network.ModelType, network.Features, network.EdgeLabels, network.Constants, newVariables, newRestriction, network.Datatypes, network.GlobalFunctions, network.Properties, newComposition, network.Location);
			}
			finally {
				// MarkCompleted runs on every exit path, including null returns and thrown errors,
				// while Progress reaches 1 only when a network is returned.
				operationState.MarkCompleted();
			}
		}

		/// <summary>
		/// Holds the result of rewriting one automaton. GlobalInvariants maps a label to the
		/// conjunction of location = k → deadline over its synchronised edges, and
		/// EnablingConditions maps it to the disjunction of location = k, or to true for
		/// input-enabled labels.
		/// </summary>
		private struct ConvertedAutomatonInfo {
			public AutomataComposition.AutomatonReference Automaton;
			public Dictionary<EdgeLabel, Expression> GlobalInvariants, EnablingConditions;
			public HashSet<VariableSymbol> NewGlobalVariables;
			public Dictionary<VariableSymbol, Expression> NewGlobalInitialValues;
		}

		private static ConvertedAutomatonInfo TransformFlatAutomaton(AutomataComposition.AutomatonReference ar, Dictionary<Edge, Expression> transformedDeadlines) {
			return TransformAutomaton(ar, transformedDeadlines, null, false);
		}

		private static ConvertedAutomatonInfo TransformCompositionalAutomaton(AutomataComposition.AutomatonReference ar, Dictionary<Edge, Expression> transformedDeadlines, HashSet<EdgeLabel> synchronisingActions) {
			return TransformAutomaton(ar, transformedDeadlines, synchronisingActions, true);
		}

		/// <summary>
		/// When compositional is false every deadline is local; otherwise only edges whose label is
		/// outside synchronisingActions are local, and the rest feed the per-label maps.
		/// </summary>
		private static ConvertedAutomatonInfo TransformAutomaton(AutomataComposition.AutomatonReference ar, Dictionary<Edge, Expression> transformedDeadlines, HashSet<EdgeLabel> synchronisingActions, bool compositional) {
			var globalInvariants = new Dictionary<EdgeLabel, Expression>();
			var enablingConditions = new Dictionary<EdgeLabel, Expression>();
			var newGlobalVariables = new HashSet<VariableSymbol>();
			// Holds the number of the current location; each location's transient values set it,
			// and it is exported as a new global variable.
			var locationVariable = new VariableSymbol(ar.Automaton.Name + "_location", IntegerType.Instance, true, false, ar.Automaton.SourceLocation);
			newGlobalVariables.Add(locationVariable);

			var trueExpression = new BooleanValue(true, ar.Location);

			// Input-enabled labels start as this exact true instance; the reference check further
			// down keeps them true instead of OR-ing location tests onto them.
			foreach (var inputEnabledLabel in ar.InputEnabledLabels) {
				enablingConditions.Add(inputEnabledLabel, trueExpression);
			}

			int n = 0;
			var locMap = new Dictionary<Location, Pair<Location, int>>();

			// All copies are created and numbered 0, 1, 2 in list order before any edge is
			// rebuilt, because a destination may target a location not yet visited.
			foreach (var origLoc in ar.Automaton.Locations) {
				locMap.Add(origLoc, Pair.Create(new Location(origLoc.Name, origLoc.Label, origLoc.SourceLocation), n++));
			}

			foreach (var origLoc in ar.Automaton.Locations) {
				var locationVarRef = new VariableReference(locationVariable, origLoc.SourceLocation);
				var locNumber = new NumericValue(locMap[origLoc].Item2, origLoc.SourceLocation);

				var newEdges = new Edge[origLoc.Edges.Length];
				var newClauses = new List<Expression>();

				for (int j = 0; j < origLoc.Edges.Length; j++) {
					var origEdge = origLoc.Edges[j];
					// The indexer throws if an edge has no deadline, so the caller's map must
					// cover every edge.
					var deadline = transformedDeadlines[origEdge];

					var newDestinations = origEdge.Destinations.SelectArray(dest => new Destination(locMap[dest.TargetNode].Item1, dest.Probability, dest.Assignments, dest.SourceLocation, dest.Comment));

					newEdges[j] = new Edge(origEdge.Label, origEdge.Rate, origEdge.Guard, newDestinations, origEdge.SourceLocation, origEdge.Comment);

					// && binds tighter than ||, so edges of a flat automaton, and compositional
					// edges whose label is in no vector, take the local branch; this includes null
					// labels, since the set never holds null.
					if (!compositional || synchronisingActions != null && !synchronisingActions.Contains(origEdge.Label)) {
						if (!BooleanValue.True.Equals(deadline)) {
							// A true deadline adds nothing to the conjunction.
							newClauses.Add(deadline);
						}
					}
					else {
						// This tests that the automaton is in this location; for example,
						// A_location = 2 for the third listed location of automaton A.
						var orig = new Equal(locationVarRef, locNumber, origLoc.SourceLocation);

						if (!BooleanValue.True.Equals(deadline)) {
							// The deadline becomes part of a global invariant evaluated outside
							// this automaton, so every variable it reads must become global.
							newGlobalVariables.UnionWith(deadline.Descendants.OfType<VariableReference>().Select(vr => vr.Variable));
							var newInvariant = Implication.Create(orig, deadline);
							Expression existingNewInvariant;

							// Several edges with the same label, in one location or in several,
							// are AND-ed, each contributing its own location-guarded implication.
							if (globalInvariants.TryGetValue(origEdge.Label, out existingNewInvariant)) {
								globalInvariants[origEdge.Label] = BooleanAnd.Combine(existingNewInvariant, newInvariant);
							}
							else {
								globalInvariants[origEdge.Label] = newInvariant;
							}
						}

						Expression existingGuard;

						// The first edge with a label sets the condition, and later ones OR on
						// their location test unless the label is input-enabled and already true.
						if (!enablingConditions.TryGetValue(origEdge.Label, out existingGuard)) {
							enablingConditions.Add(origEdge.Label, orig);
						}
						else if (!ReferenceEquals(existingGuard, trueExpression)) {
							enablingConditions[origEdge.Label] = BooleanOr.Combine(existingGuard, orig);
						}
					}
				}

				var tp = origLoc.TimeProgress;

				if (newClauses.Count != 0) {
					// For local deadlines d1 and d2, the new time progress is tp ∧ d1 ∧ d2.
					var cnf = NormalForms.ImplodeCNF(newClauses);
					tp = new CommentedExpression(NormalForms.ImplodeCNF(new[] { tp.Expression, cnf }), tp.SourceLocation, tp.Comment);
				}

				var newTransientValues = origLoc.TransientValues;
				// Appending location := k as a transient value makes the location variable reflect
				// the location the automaton is in.
				newTransientValues = newTransientValues.Append(new Assignment(locationVarRef, locNumber, 0, origLoc.SourceLocation));
				locMap[origLoc].Item1.Finalize(tp, newTransientValues, newEdges);
			}

			// Each local variable is looked up in the result below; a null entry means it has no
			// initial value.
			var initialValues = ar.Automaton.GetInitialValues(out var newInitialStatesRestriction);

			if (newInitialStatesRestriction == null) {
				// With no restriction, true is used so that the conjunction below still has a
				// final operand.
				newInitialStatesRestriction = new CommentedExpression(new BooleanValue(true, ar.Automaton.InitialStatesRestriction.SourceLocation));
			}

			var referencedVariables = new HashSet<VariableSymbol>(newInitialStatesRestriction.Expression.Descendants.OfType<VariableReference>().Select(vr => vr.Variable));

			var newInitialValues = new Dictionary<VariableSymbol, Expression>() {
					{ locationVariable, new NumericValue(0, locationVariable.Location) }
				};

			var newLocalVariables = new List<VariableSymbol>(ar.Automaton.Variables.Length);
			var stillLocalInitialValues = new List<Expression>(ar.Automaton.Variables.Length);

			foreach (var variable in ar.Automaton.Variables) {
				var liv = initialValues[variable];

				// Variables promoted to global scope may not appear in this automaton's
				// initial-states restriction, and any initial value they have must be constant; it
				// is then carried out in newInitialValues.
				if (newGlobalVariables.Contains(variable)) {
					if (referencedVariables.Contains(variable)) {
						throw new ErrorException(string.Empty, "Use of variable \"" + variable.Name + "\" in initial values is not supported because it is also used in deadlines.", newInitialStatesRestriction.SourceLocation);
					}
					else if (liv != null) {
						if (!liv.IsConstant) {
							throw new ErrorException(string.Empty, "The initial value of variable \"" + variable.Name + "\" must be a constant expression because the variable is also used in deadlines.", liv.Location);
						}

						newInitialValues.Add(variable, initialValues[variable]);
					}
				}
				else {
					// Variables that stay local keep their initial value at the same index, which
					// the equality building below relies on.
					newLocalVariables.Add(variable);
					stillLocalInitialValues.Add(liv);
				}
			}

			// Local initial values become equalities such as v = 3, AND-ed with the remaining
			// restriction into the rebuilt automaton's initial-states restriction.
			var restrictions = NormalForms.ImplodeCNF(
				stillLocalInitialValues.Select(
					(liv, i) => liv == null ? null : new Equal(new VariableReference(newLocalVariables[i], liv.Location), liv, liv.Location)
				).Where(e => e != null).Concat(new[] { newInitialStatesRestriction.Expression
				}));

			// The rebuilt automaton takes its location list from the copies in locMap and maps
			// each initial location to its copy.
			var newAutomaton = new Automaton.Automaton(ar.Automaton.Name, newLocalVariables.ToArray(), new CommentedExpression(restrictions, ar.Automaton.InitialStatesRestriction.SourceLocation, ar.Automaton.InitialStatesRestriction.Comment), locMap.Values.SelectArray(p => p.Item1), ar.Automaton.InitialLocations.SelectArray(il => locMap[il].Item1), ar.Automaton.Functions, ar.Automaton.SourceLocation, ar.Automaton.Comment);

			var newReference = new AutomataComposition.AutomatonReference(
				newAutomaton,
				ar.InputEnabledLabels,
				ar.Location,
				ar.Comment
				);

			return new ConvertedAutomatonInfo {
				Automaton = newReference,
				GlobalInvariants = globalInvariants,
				EnablingConditions = enablingConditions,
				NewGlobalVariables = newGlobalVariables,
				NewGlobalInitialValues = newInitialValues
			};
		}
	}
}
