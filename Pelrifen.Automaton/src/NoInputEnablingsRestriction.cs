/*
 * Rejects NSHA models in which the automata composition gives any automaton reference a non-empty
 * list of input-enabled labels. Check scans the references in order, stops at the first offender
 * and reports a single error at its location, so later offenders go unreported. The result is
 * false on a violation, null if cancellation was requested before the scan, and true otherwise.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton {
	[Export(typeof(IComponent))]
	public sealed class NoInputEnablingsRestriction : IModelRestriction {
		public Guid Id {
			get {
				return AutomatonComponents.NoInputEnablingsRestriction;
			}
		}

		public String Name {
			get {
				return "No input-enabled labels on automata";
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
			if (errors == null) {
				throw new ArgumentNullException("errors");
			}
			var m = model as NSHAModel;
			if (m == null) {
				throw new ArgumentException();
			}

			try {
				operationState.Status = "Checking for absence of input-enabled labels...";
				CancellationToken ct = operationState.CancellationToken;
				if (ct.IsCancellationRequested) {
					return null;
				}

				var ceh = errors.GetComponentErrorHandler(Id);
				Boolean result = true;
				// Stays null unless a violation is found, and is passed to the error handler only
				// in that case.
				ILocation errorLocation = null;
				foreach (AutomataComposition.AutomatonReference ar in m.AutomataNetwork.AutomataComposition.Automata) {
					if (ar.InputEnabledLabels.Length != 0) {
						result = false;
						errorLocation = ar.Location;
						break;
					}
				}
				if(!result) {
					ceh(String.Empty, "Input-enabled labels are not allowed.", Severity.Error, errorLocation);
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
