/*
 * Base for restrictions that forbid certain probability distributions in the sampling expressions
 * of an NSHA model. Subclasses choose which distributions are forbidden through
 * IsNotAllowedDistribution and supply the status and error texts. Check first scans the network's
 * initial-states restriction, then each automaton's initial-states restriction and the right-hand
 * sides of every destination's assignments. It reports one error per disallowed sampling
 * expression. Cancellation before the scan, or found between automaton locations, makes Check
 * return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton {
	public abstract class NoDistributionsRestriction : IModelRestriction {
		public abstract Guid Id { get; }

		public abstract String Name { get; }

		public IEnumerable<Guid> ModellingFormalisms {
			get {
				yield return AutomatonComponents.NSHAModellingFormalism;
			}
		}

		protected abstract String StatusText { get; }

		protected abstract String ErrorMessage { get; }

		protected abstract Boolean IsNotAllowedDistribution(ProbabilityDistributionSymbol distr);

		public Boolean? Check(IModel model, OperationState operationState, IErrorHandler errors) {
			if (model == null) {
				throw new ArgumentNullException("model");
			}
			if (errors == null) {
				throw new ArgumentNullException("errors");
			}
			var m = model as NSHAModel;
			if (m == null) {
				throw new ArgumentException();
			}

			try {
				operationState.Status = StatusText;
				var ct = operationState.CancellationToken;
				if (ct.IsCancellationRequested) {
					return null;
				}

				var ceh = errors.GetComponentErrorHandler(Id);
				Boolean result = CheckAssignments(new[] { m.AutomataNetwork.InitialStatesRestriction.Expression }, ceh);
				try {
					// All stops after the first automaton that fails, so later automata are
					// neither scanned nor reported. The cancellation thrown inside CheckAutomaton
					// is caught here.
					result &= m.AutomataNetwork.AutomataComposition.Automata.All(ar => CheckAutomaton(ar.Automaton, operationState.CancellationToken, ceh));
				}
				catch (OperationCanceledException) {
					return null;
				}
				operationState.Progress = 1.0f;
				return result;
			}
			finally {
				operationState.MarkCompleted();
			}
		}

		private Boolean CheckAutomaton(Automaton automaton, CancellationToken ct, ComponentErrorHandler ceh) {
			var result = true;
			result = CheckAssignments(new[] { automaton.InitialStatesRestriction.Expression }, ceh);
			foreach (Location loc in automaton.Locations) {
				ct.ThrowIfCancellationRequested();
				foreach (Edge edge in loc.Edges) {
					foreach (Destination dest in edge.Destinations) {
						// Every location is still scanned after a failure, so all offending
						// assignments in this automaton are reported.
						if (!CheckAssignments(dest.Assignments.Select(assgn => assgn.Right), ceh)) {
							result = false;
						}
					}
				}
			}
			return result;
		}

		private Boolean CheckAssignments(IEnumerable<Expression> assignmentRightHandSides, ComponentErrorHandler ceh) {
			var result = true;
			foreach (Expression e in assignmentRightHandSides) {
				// Null expressions are skipped and count as passing.
				if (e != null) {
					// Allowed samplings map to null and are dropped by WhereNotNull, which leaves
					// only the locations to report.
					foreach (ILocation loc in e.Descendants.OfType<SamplingExpression>().Select(se => {
						if (!IsNotAllowedDistribution(se.Distribution)) {
							return null;
						}
						return se.Location;
					}).WhereNotNull()) {
						ceh(String.Empty, ErrorMessage, Severity.Error, loc);
						result = false;
					}
				}
			}
			return result;
		}
	}
}
