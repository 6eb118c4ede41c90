/*
 * Rejects properties of an NSHA model that accumulate rewards over time, which the messages call
 * rate rewards. It visits all descendants of each property expression and inspects expected
 * values, steady-state values and path operators for the Time accumulation flag. Each finding adds
 * one error via errors.Add with this component's Id. The result turns false on the first error,
 * but the scan continues and reports the rest; cancellation before the scan returns null.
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
	public class NoRateRewardsRestriction : IModelRestriction {
		public Guid Id {
			get {
				return AutomatonComponents.NoRateRewardsRestriction;
			}
		}

		public String Name {
			get {
				return "No rate rewards";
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
				operationState.Status = "Checking for absence of rate rewards...";
				CancellationToken ct = operationState.CancellationToken;
				if (ct.IsCancellationRequested) {
					return null;
				}

				errors.GetComponentErrorHandler(Id);
				var result = true;
				foreach (Property p in m.AutomataNetwork.Properties) {
					foreach (Expression e in p.Expression.Descendants) {
						if (e is ExpectedValue ev) {
							// Time is detected even when combined with other flags; for example,
							// Time together with Exit still fails.
							if ((ev.Accumulation & RewardAccumulations.Time) == RewardAccumulations.Time) {
								errors.Add(new Error(String.Empty, "Rate rewards are not supported.", Severity.Error, ev.Expression.Location, Id));
								result = false;
							}
							// Only the first time-accumulating reward instant is reported, even if
							// several exist.
							if (ev.RewardInstants.FirstOrDefault(ri => (ri.Accumulation & RewardAccumulations.Time) == RewardAccumulations.Time) is { } ri) {
								errors.Add(new Error(String.Empty, "Rate rewards are not supported.", Severity.Error, ri.Location, Id));
								result = false;
							}
							continue;
						}
						if (e is SteadyStateValue sv) {
							if ((sv.Accumulation & RewardAccumulations.Time) == RewardAccumulations.Time) {
								errors.Add(new Error(String.Empty, "Rate rewards are not supported.", Severity.Error, sv.Expression.Location, Id));
								result = false;
							}
							continue;
						}
						if (e is PathOperator po) {
							// Reward bounds of path operators are checked the same way, again
							// reporting just the first match.
							if (po.RewardBounds.FirstOrDefault(rb => (rb.Accumulation & RewardAccumulations.Time) == RewardAccumulations.Time) is { } rb) {
								errors.Add(new Error(String.Empty, "Rate rewards are not supported.", Severity.Error, rb.Location, Id));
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
				operationState.MarkCompleted();
			}
		}
	}
}
