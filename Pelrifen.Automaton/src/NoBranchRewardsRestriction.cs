/*
 * Rejects properties of an NSHA model that accumulate rewards per step. Check walks every
 * descendant expression of each property. For expected values, steady-state values and path
 * operators, it tests whether the Steps accumulation flag is set and adds an error at the
 * offending location for each hit. The result is false if any error was added and true otherwise;
 * a cancellation already requested on entry yields null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton {
	[Export(typeof(IComponent))]
	public class NoBranchRewardsRestriction : IModelRestriction {
		public Guid Id {
			get {
				return AutomatonComponents.NoBranchRewardsRestriction;
			}
		}

		public String Name {
			get {
				return "No branch rewards";
			}
		}

		public IEnumerable<Guid> ModellingFormalisms {
			get {
				yield return AutomatonComponents.NSHAModellingFormalism;
			}
		}

		public Boolean? Check(IModel model, OperationState operationState, IErrorHandler errors) {
			if (model == null) {
				throw new ArgumentNullException("model");
			}
			if (operationState == null) {
				throw new ArgumentNullException("operationState");
			}
			if (errors == null) {
				throw new ArgumentNullException("errors");
			}
			var m = model as NSHAModel;
			if (m == null) {
				throw new ArgumentException();
			}

			try {
				operationState.Status = "Checking for absence of branch rewards...";
				CancellationToken ct = operationState.CancellationToken;
				if (ct.IsCancellationRequested) {
					return null;
				}

				errors.GetComponentErrorHandler(Id);
				var result = true;
				foreach (Property p in m.AutomataNetwork.Properties) {
					foreach (Expression e in p.Expression.Descendants) {
						if (e is ExpectedValue ev) {
							// The mask test is true whenever Steps is among the set flags, so an
							// accumulation of Steps combined with Time is still rejected.
							if ((ev.Accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps) {
								errors.Add(new Error(String.Empty, "Branch rewards are not supported.", Severity.Error, ev.Expression.Location, Id));
								result = false;
							}
							// Only the first reward instant carrying Steps is reported, so one
							// ExpectedValue yields at most two errors.
							if (ev.RewardInstants.FirstOrDefault(ri => (ri.Accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps) is { } ri) {
								errors.Add(new Error(String.Empty, "Branch rewards are not supported.", Severity.Error, ri.Location, Id));
								result = false;
							}
							// Each expression matches at most one of the three cases, so the
							// remaining type tests are skipped.
							continue;
						}
						if (e is SteadyStateValue sv) {
							if ((sv.Accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps) {
								errors.Add(new Error(String.Empty, "Branch rewards are not supported.", Severity.Error, sv.Expression.Location, Id));
								result = false;
							}
							continue;
						}
						if (e is PathOperator po) {
							if (po.RewardBounds.FirstOrDefault(rb => (rb.Accumulation & RewardAccumulations.Steps) == RewardAccumulations.Steps) is { } rb) {
								errors.Add(new Error(String.Empty, "Branch rewards are not supported.", Severity.Error, rb.Location, Id));
								result = false;
							}
							continue;
						}
					}
				}

				operationState.Progress = 1.0f;
				return result;
			}
			finally {
				// Marks the operation completed on every exit path, including the cancelled one.
				operationState.MarkCompleted();
			}
		}
	}
}
