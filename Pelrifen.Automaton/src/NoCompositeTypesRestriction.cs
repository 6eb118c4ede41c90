/*
 * Rejects NSHA models that declare composite types or contain expressions whose type is composite.
 * Each composite type in the network's type list produces one error. Then each descendant
 * expression with a composite type produces another, so a single type can lead to many messages.
 * The result is false if any error was reported, null when cancellation was requested before the
 * scan, and true otherwise.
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
	public sealed class NoCompositeTypesRestriction : IModelRestriction {
		public Guid Id {
			get {
				return AutomatonComponents.NoCompositeTypesRestriction;
			}
		}

		public String Name {
			get {
				return "No composite types";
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
				operationState.Status = "Checking for absence of composite types...";
				CancellationToken ct = operationState.CancellationToken;
				if (ct.IsCancellationRequested) {
					return null;
				}

				var ceh = errors.GetComponentErrorHandler(Id);
				var result = true;
				foreach (CompositeType t in m.AutomataNetwork.AllTypes.OfType<CompositeType>()) {
					// Every type error points at the network's own location, not at a location of
					// the type itself.
					ceh(String.Empty, "Composite types are not allowed.", Severity.Error, m.AutomataNetwork.Location);
					result = false;
				}
				foreach (Expression e in m.AutomataNetwork.AllExpressions.SelectMany(e => e.Descendants).Where(e => e.Type is CompositeType)) {
					ceh(String.Empty, "Composite-type expressions are not allowed.", Severity.Error, e.Location);
					result = false;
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
