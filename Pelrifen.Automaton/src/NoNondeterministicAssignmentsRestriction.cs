/*
 * Rejects NSHA models that contain nondeterministic expressions. Check flattens every expression
 * of the network into its descendants and reports one error at the location of each
 * Nondeterministic node. It returns false if there was any, true if none, and null when
 * cancellation was requested before the scan.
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
	public sealed class NoNondeterministicAssignmentsRestriction : IModelRestriction {
		public Guid Id {
			get {
				return AutomatonComponents.NoNondeterministicExpressionsRestriction;
			}
		}

		public String Name {
			get {
				return "No nondeterministic expressions";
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
				operationState.Status = "Checking for absence of nondeterministic expressions...";
				CancellationToken ct = operationState.CancellationToken;
				if (ct.IsCancellationRequested) {
					return null;
				}

				var ceh = errors.GetComponentErrorHandler(Id);
				var result = true;
				// The query runs lazily inside the loop, and cancellation is not checked again
				// while it is enumerated.
				foreach(Nondeterministic e in m.AutomataNetwork.AllExpressions.SelectMany(exp => exp.Descendants).OfType<Nondeterministic>()) {
					ceh(String.Empty, "Nondeterministic expressions are not allowed.", Severity.Error, e.Location);
					result = false;
				}

				operationState.Progress = 1.0f;
				return result;
			}
			finally {
				// Marks completion on every exit path, including the cancelled one.
				operationState.MarkCompleted();
			}
		}
	}
}
