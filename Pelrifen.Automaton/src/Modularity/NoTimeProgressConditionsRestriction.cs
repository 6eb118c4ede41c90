/*
 * Decides whether a network of stochastic hybrid automata has any location whose time progress
 * condition is something other than the constant true, and reports the first such location as an
 * error. Check validates its inputs, then walks the automata of the composition and stops at the
 * first one that fails. Cancellation at any point yields null instead of a verdict. On every exit
 * after the model cast, the operation state is marked completed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton.Modularity
{
    /// <summary>
    /// Checks whether the model has location time progress conditions.
    /// </summary>
    [Export(typeof(IComponent))]
    public sealed class NoTimeProgressConditionsRestriction : IModelRestriction
    {
        public Guid Id
        {
            get { return AutomatonComponents.NoTimeProgressConditionsRestriction; }
        }

        public string Name
        {
            get { return "No location time progress conditions"; }
        }

        public IEnumerable<Guid> ModellingFormalisms
        {
            get { yield return AutomatonComponents.NSHAModellingFormalism; }
        }

        /// <summary>
        /// Returns true when no location has a condition, false at the first one found, or null if
        /// cancelled. A model that is not an NSHAModel throws ArgumentException.
        /// </summary>
        public bool? Check(IModel model, OperationState operationState, IErrorHandler errors)
        {
            if (model == null)
                throw new ArgumentNullException("model");
            if (errors == null)
                throw new ArgumentNullException("errors");

            var nsha = model as NSHAModel;
            if (nsha == null)
                throw new ArgumentException();
            try
            {
                operationState.Status = "Checking for absence of location time progress conditions...";
                if (operationState.CancellationToken.IsCancellationRequested)
                    return null;

                var ceh = errors.GetComponentErrorHandler(this.Id);
                bool result;
                try
                {
                    // All stops at the first failing automaton, so at most one error is reported
                    // per check. CheckAutomaton throws OperationCanceledException when
                    // cancellation is requested mid-walk, and the catch below turns that into
                    // null.
                    result = nsha.AutomataNetwork.AutomataComposition.Automata.All(ar => CheckAutomaton(ar.Automaton, operationState.CancellationToken, ceh));
                }
                catch (OperationCanceledException)
                {
                    return null;
                }
                operationState.Progress = 1;
                return result;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        private static bool CheckAutomaton(Automaton automaton, CancellationToken ct, ComponentErrorHandler ceh)
        {
            foreach (var loc in automaton.Locations)
            {
                ct.ThrowIfCancellationRequested();
                // Only an expression equal to BooleanValue.True counts as having no condition. Any
                // other expression fails the check, and the error is placed at that condition's
                // source location.
                if (!BooleanValue.True.Equals(loc.TimeProgress.Expression))
                {
                    ceh(string.Empty, "Time progress conditions in locations are not allowed.", Severity.Error, loc.TimeProgress.SourceLocation);
                    return false;
                }
            }
            return true;
        }
    }
}
