/*
 * Checks that no location in any automaton of an NSHA model carries a time progress condition
 * other than the constant true. Check runs CheckAutomaton on each automaton in turn until one
 * fails. CheckAutomaton scans that automaton's locations and polls the cancellation token before
 * each one. A cancellation surfaces as OperationCanceledException and becomes a null result;
 * otherwise true means no condition was found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;
using System.Threading;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Model restriction demanding that there is no time progress condition in a <see cref="NSHAModel"/>.
    /// </summary>
    public sealed class NoTimeProgressConditionsRestriction : IModelRestriction
    {
        /// <inheritdoc/>
        public Guid Id
        {
            get { return AutomatonComponents.NoTimeProgressConditionsRestriction; }
        }

        /// <inheritdoc/>
        public string Name
        {
            get { return "No location time progress conditions"; }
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
            if (errors == null) { throw new ArgumentNullException("errors"); }

            var nstaModel = model as NSHAModel;
            if (nstaModel == null) { throw new ArgumentException(); }

            try
            {
                operationState.Status = "Checking for absence of location time progress conditions...";
                if (operationState.CancellationToken.IsCancellationRequested) { return null; }

                var ceh = errors.GetComponentErrorHandler(this.Id);

                bool hasCondition;
                try
                {
                    // All short-circuits, so automata after the first failing one are not scanned.
                    // CheckAutomaton also returns at its first hit, so at most one error is
                    // reported per run.
                    hasCondition = nstaModel.AutomataNetwork.AutomataComposition.Automata.All(
                        ar => CheckAutomaton(ar.Automaton, ceh, operationState.CancellationToken));
                }
                catch (OperationCanceledException)
                {
                    // A cancellation thrown inside CheckAutomaton ends up here; the finally block
                    // still marks the operation completed.
                    return null;
                }

                operationState.Progress = 1.0f;
                return hasCondition;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        private static bool CheckAutomaton(Automaton automaton, ComponentErrorHandler ceh, CancellationToken ct)
        {
            foreach (var l in automaton.Locations)
            {
                ct.ThrowIfCancellationRequested();

                // A location passes only when its time progress expression equals
                // BooleanValue.True; any other expression counts as a condition.
                if (!BooleanValue.True.Equals(l.TimeProgress.Expression))
                {
                    ceh.Invoke(String.Empty, "Time progress conditions in locations are not allowed.", Severity.Error, l.TimeProgress.SourceLocation);
                    return false;
                }
            }

            return true;
        }
    }
}
