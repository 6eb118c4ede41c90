/*
 * Verifies that an NSHA model declares no Boolean-typed constants, global variables or
 * automaton-local variables, for the NSHA modelling formalism. Check validates its arguments and
 * returns null if cancellation was already requested. Otherwise it combines a network-level scan
 * with a scan of each referenced automaton. Violations show up only as a false result; nothing is
 * passed to the error handler.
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
	public class NoBoolVariablesRestriction : IModelRestriction {
		public Guid Id {
			get {
				return AutomatonComponents.NoBoolVariablesRestriction;
			}
		}

		public String Name {
			get {
				return "No Boolean variables or constants";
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
				operationState.Status = "Checking for absence of Boolean variables...";
				CancellationToken ct = operationState.CancellationToken;
				if (ct.IsCancellationRequested) {
					return null;
				}

				// The non-short-circuit & makes the automata scan run even when the network check
				// already failed. All stops at the first automaton that holds a Boolean variable.
				Boolean result = CheckAutomatonNetwork(m.AutomataNetwork) &
					m.AutomataNetwork.AutomataComposition.Automata.All(ar => CheckAutomaton(ar.Automaton));

				operationState.Progress = 1.0f;
				return result;
			}
			finally {
				// Runs on every exit, including the early null return and any exception.
				operationState.MarkCompleted();
			}
		}

		private static Boolean CheckAutomatonNetwork(AutomataNetwork network) {
			if (network.Constants.Any(x => x.Type == BooleanType.Instance)) {
				return false;
			}

			if (network.GlobalVariables.Any(x => x.Type == BooleanType.Instance)) {
				return false;
			}

			return true;
		}

		private static Boolean CheckAutomaton(Automaton automaton) {
			if (automaton.Variables.Any(x => x.Type == BooleanType.Instance)) {
				return false;
			}

			return true;
		}
	}
}
