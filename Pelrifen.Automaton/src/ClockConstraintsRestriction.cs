using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Automaton
{
    /// <summary>
    /// Restriction that only allows models whose clock constraints satisfy certain criteria.
    /// </summary>
    public abstract class ClockConstraintsRestriction : IModelRestriction, IComponent
    {
        /// <summary>
        /// Returns the <see cref="Guid"/> of this component.
        /// </summary>
        public abstract Guid Id { get; }

        /// <summary>
        /// Returns the display name of this component.
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Returns the modelling formalisms for which this component is applicable.
        /// </summary>
        public IEnumerable<Guid> ModellingFormalisms
        {
            // These restrictions apply only to the NSHA formalism.
            get { yield return AutomatonComponents.NSHAModellingFormalism; }
        }

        /// <summary>
        /// Returns a short summary of what this component checks.
        /// </summary>
        protected abstract string StatusText { get; }

        /// <summary>
        /// If true, only constraints with integer bounds are accepted.
        /// </summary>
        protected abstract bool CheckIntegerBounds { get; }

        /// <summary>
        /// If true, only constraints without diagonal elements are accepted.
        /// </summary>
        protected abstract bool CheckDiagonalFree { get; }

        /// <summary>
        /// If true, only constraints that are closed are accepted.
        /// </summary>
        protected abstract bool CheckClosed { get; }

        /// <summary>
        /// If true, treat continuous variables as clocks that cannot be decreased.
        /// This makes sense <em>only</em> in the context of linear hybrid systems.
        /// </summary>
        protected virtual bool TreatContinuousVariablesAsClocks
        {
            get { return false; }
        }

        public bool? Check(IModel model, OperationState operationState, IErrorHandler errors)
        {
            if (model == null) throw new ArgumentNullException(nameof(model));
            if (errors == null) throw new ArgumentNullException(nameof(errors));

            var nsha = model as NSHAModel;
            // Only NSHA models are accepted; any other model type is rejected.
            if (nsha == null) throw new ArgumentException();

            try
            {
                operationState.Status = StatusText;
                var ct = operationState.CancellationToken;
                // A null result means the check was cancelled and has no verdict.
                if (ct.IsCancellationRequested) return null;
                var ceh = errors.GetComponentErrorHandler(Id);
                var success = true;

                // Initial values must not use clocks and must set all clocks
                CommentedExpression tooltip;
                // tooltip holds the initial-state restriction, if any; a restriction over clocks
                // would leave the clock valuation undetermined.
                var initialValues = nsha.AutomataNetwork.GetGlobalInitialValues(out tooltip);
                if (tooltip != null &&
                    (tooltip.Expression.ExpressionClass & ExpressionClass.Clocks) == ExpressionClass.Clocks)
                {
                    ceh(string.Empty, "Clocks cannot appear in initial state restrictions.", Severity.Error,
                        tooltip.SourceLocation);
                    success = false;
                }

                foreach (var v in nsha.AutomataNetwork.GlobalVariables)
                {
                    // A variable with no initial value is an error only if it is a clock; other
                    // variables may stay open.
                    if (initialValues[v] == null)
                    {
                        if (ClockType.Instance.IsAssignableFrom(v.Type))
                        {
                            ceh(string.Empty, "Clocks must have fixed initial values.", Severity.Error,
                                v.Location ?? nsha.AutomataNetwork.Location);
                            success = false;
                        }
                    }
                    else
                    {
                        // Check that specified initial values are valid clock resets/valuations
                        ClockReset r;
                        // success is combined with &= so that every variable is still checked and
                        // reported after the first failure.
                        success &= ClockReset.Parse(v, initialValues[v], out r, ceh, true);
                    }
                }

                // Check network
                try
                {
                    // Cancellation inside the network check returns the same null verdict as a
                    // cancellation seen earlier.
                    success &= CheckAutomataNetwork(nsha.AutomataNetwork, operationState.CancellationToken, ceh);
                }
                catch (OperationCanceledException)
                {
                    return null;
                }

                operationState.Progress = 1;
                return success;
            }
            finally
            {
                // The state is marked completed on every path, including errors and cancellation.
                operationState.MarkCompleted();
            }
        }

        /// <summary>
        /// Checks the clock constraints of an <see cref="AutomataNetwork"/>.
        /// </summary>
        /// <param name="network"></param>
        /// <param name="ct"></param>
        /// <param name="ceh"></param>
        /// <returns>True iff all the clock constraints in the <see cref="AutomataNetwork"/> satisfy the criteria of this restriction.</returns>
        protected virtual bool CheckAutomataNetwork(AutomataNetwork network, CancellationToken ct,
            ComponentErrorHandler ceh)
        {
            // All stops at the first automaton that fails, so the automata after it are not
            // checked or reported.
            return network.AutomataComposition.Automata.All(ar => CheckAutomaton(ar.Automaton, ct, ceh));
        }

        /// <summary>
        /// Checks the clock constraints of an <see cref="Automaton"/>.
        /// </summary>
        /// <param name="automaton"></param>
        /// <param name="ct"></param>
        /// <param name="ceh"></param>
        /// <returns>True iff all the clock constraints in the <see cref="Automaton"/> satisfy the criteria of this restriction.</returns>
        private bool CheckAutomaton(Automaton automaton, CancellationToken ct, ComponentErrorHandler ceh)
        {
            // Throwing here, rather than returning, is what lets Check turn cancellation into a
            // null result.
            ct.ThrowIfCancellationRequested();

            var success = true;

            CommentedExpression tooltip;
            var initialValues = automaton.GetInitialValues(out tooltip);
            if (tooltip != null &&
                (tooltip.Expression.ExpressionClass & ExpressionClass.Clocks) == ExpressionClass.Clocks)
            {
                ceh(string.Empty, "Clocks cannot appear in initial state restrictions.", Severity.Error,
                    tooltip.SourceLocation);
                success = false;
            }
            foreach (var v in automaton.Variables)
            {
                if (initialValues[v] == null)
                {
                    if (ClockType.Instance.IsAssignableFrom(v.Type))
                    {
                        ceh(string.Empty, "Clocks must have fixed initial values.", Severity.Error,
                            v.Location ?? automaton.SourceLocation);
                        success = false;
                    }
                }
                else
                {
                    // Check that specified initial values are valid clock resets/valuations
                    ClockReset r;
                    success &= ClockReset.Parse(v, initialValues[v], out r, ceh, true);
                }
            }

            // The locations are checked only when the initial values passed, and checking stops at
            // the first location that fails.
            return success && automaton.Locations.All(loc =>
                   {
                       ct.ThrowIfCancellationRequested();

                       // Check the time progress condition
                       if (CheckTimeProgressCondition(loc.TimeProgress.Expression, ceh))
                       {
                           // Check transient variable values in the location
                           if (loc.TransientValues.All(tv =>
                               {
                                   ClockReset r;
                                   return ClockReset.Parse(tv.Left, tv.Right, out r, ceh, true);
                               }))
                           {
                               // Check the clock constraints in all the outgoing edges
                               return loc.Edges.All(edge => CheckClockConstraint(edge.Guard.Expression, ceh) &&
                                       edge.Destinations.All(dest =>
                                       {
                                           // Probabilities must not depend on clocks or on
                                           // continuous variables, whether or not continuous
                                           // variables are treated as clocks.
                                           if ((dest.Probability.Expression.ExpressionClass &
                                               ExpressionClass.ClocksAndContinuousVariables) != 0)
                                           {
                                               ceh(string.Empty,
                                                   "Clocks and continuous variables cannot appear in probabilities.",
                                                   Severity.Error, dest.Probability.SourceLocation);
                                               return false;
                                           }

                                           foreach (var assignment in dest.Assignments)
                                           {
                                               ClockReset r;
                                               if (!ClockReset.Parse(assignment, out r, ceh, true))
                                                   return false;
                                           }
                                           return true;
                                       }));
                           }
                       }
                       // Reached when the time progress condition or a transient value failed;
                       // those calls have already reported the error.
                       return false;
                   });
        }

        /// <summary>
        /// Checks the clock constraints in an expression.
        /// </summary>
        /// <param name="exp"></param>
        /// <param name="ceh"></param>
        /// <returns>True iff the clock constraints in <paramref name="exp"/> satisfy the criteria of this restriction.</returns>
        protected virtual bool CheckTimeProgressCondition(Expression exp, ComponentErrorHandler ceh)
        {
            return CheckClockConstraint(exp, ceh);
        }

        /// <summary>
        /// Checks the clock constraint in an <see cref="Expression"/>
        /// </summary>
        /// <param name="exp"></param>
        /// <param name="ceh"></param>
        /// <returns>True iff <paramref name="exp"/> is a valid clock constraint that satisfies the criteria of this restriction.</returns>
        protected virtual bool CheckClockConstraint(Expression exp, ComponentErrorHandler ceh)
        {
            // A null result means the expression cannot be read as a clock constraint at all, so
            // none of the flag checks apply.
            var ccon = ClockConstraint.Parse(exp, TreatContinuousVariablesAsClocks);
            if (ccon == null)
            {
                ceh(string.Empty, "Invalid clock constraint.", Severity.Error, exp.Location);
                return false;
            }

            // The checks run in a fixed order and stop at the first failure, so each constraint is
            // reported only once.
            if (CheckIntegerBounds && !ccon.IsInteger)
            {
                ceh(string.Empty, "Non-integer clock constraints are not allowed.", Severity.Error, exp.Location);
                return false;
            }

            if (CheckDiagonalFree && !ccon.IsDiagonalFree)
            {
                ceh(string.Empty, "Diagonal clock constraints are not allowed.", Severity.Error, exp.Location);
                return false;
            }

            if (CheckClosed && !ccon.IsClosed)
            {
                ceh(string.Empty, "Open clock constraints are not allowed.", Severity.Error, exp.Location);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Extension of <see cref="ClockConstraintsRestriction"/> that also treats continuous variables as clocks.
    /// This is only useful in the context of linear hybrid systems.
    /// </summary>
    public abstract class ClockAndContinuousConstraintsRestriction : ClockConstraintsRestriction
    {
        /// <summary>
        /// Turning this on makes ClockConstraint.Parse accept continuous variables wherever it
        /// accepts clocks.
        /// </summary>
        protected override bool TreatContinuousVariablesAsClocks
        {
            get { return true; }
        }

        protected override bool CheckTimeProgressCondition(Expression exp, ComponentErrorHandler ceh)
        {
            try
            {
                // Item1 is the condition with the differential equations removed; only that part
                // is checked as a clock constraint.
                return base.CheckTimeProgressCondition(exp.ExtractDifferentialEquations().Item1, ceh);
            }
            catch (ErrorException e)
            {
                // An extraction error is reported through the component error handler and counts
                // as a failed check.
                e.RaiseComponentError(ceh);
                return false;
            }
        }
    }
}
