/*
 * Checks whether an NSHA model contains any nondeterministic expression, and reports each one it
 * finds as an error through the component's error handler. Check walks the descendants of every
 * expression in the automata network. It returns true when it finds none, false when it finds at
 * least one, and null if cancellation was requested before the scan started. The finally block
 * marks the operation state completed on every exit, including the early null return.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Model restriction demanding that there are no nondeterministic (or assignments/expressions) in a <see cref="NSHAModel"/>.
    /// </summary>
    public sealed class NoNondeterministicExpressionsRestriction : IModelRestriction
    {
        /// <inheritdoc/>
        public Guid Id
        {
            get { return AutomatonComponents.NoNondeterministicExpressionsRestriction; }
        }

        /// <inheritdoc/>
        public string Name
        {
            get { return "No nondeterministic expressions"; }
        }

        /// <inheritdoc/>
        public IEnumerable<Guid> ModellingFormalisms
        {
            get { yield return AutomatonComponents.NSHAModellingFormalism; }
        }

        /// <inheritdoc/>
        public bool? Check(IModel model, OperationState operationState, IErrorHandler errors)
        {
            if (model == null) { throw new ArgumentNullException("model"); }
            if (operationState == null) { throw new ArgumentNullException("operationState"); }
            if (errors == null) { throw new ArgumentNullException("errors"); }

            var nstaModel = model as NSHAModel;
            if (nstaModel == null) { throw new ArgumentException(); }

            try
            {
                operationState.Status = "Checking for absence of nondeterministic expressions...";
                // Cancellation is polled only once, before the scan begins; a null result means
                // the outcome is unknown.
                if (operationState.CancellationToken.IsCancellationRequested) { return null; }

                var ceh = errors.GetComponentErrorHandler(this.Id);

                // Despite its name, this flag ends as true only when no nondeterministic
                // expression is found. The loop does not stop at the first hit, so every
                // occurrence is reported.
                bool hasNondeterminisms = true;
                foreach (var nondExp in nstaModel.AutomataNetwork.AllExpressions.SelectMany(exp => exp.Descendants).OfType<Nondeterministic>())
                {
                    ceh.Invoke(String.Empty, "Nondeterministic expressions are not allowed.", Severity.Error, nondExp.Location);
                    hasNondeterminisms = false;
                }

                operationState.Progress = 1.0f;
                return hasNondeterminisms;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }
    }
}
