/*
 * Walks a process tree and reports, through the component error handler, any expression in which
 * ContainsPropertyOperator finds a property operator outside a property. Check visits the
 * behaviour, then constant types and values, datatypes, function result types, parameter types and
 * bodies, variable types, non-null initial values and properties. It ends with each child process,
 * checked by a recursive Check call that starts with a fresh state. The Compute overloads pass
 * along a pair of the handler and a flag, and only Compute for a Property sets that flag to true.
 * Every step is joined with &&, so the walk stops at the first error and a top-level call reports
 * at most one.
 */
using System.Linq;
using Pelrifen.Expressions;
using Pelrifen.Modularity;

namespace Pelrifen.Language
{
    /// <summary>
    /// Implements unspecific static checks as a computer.
    /// </summary>
    static class GeneralChecks
    {
        /// <summary>
        /// Checks unspecific static constraints on the process.
        /// </summary>
        /// <param name="process">The process to check.</param>
        /// <param name="ceh">The component error handler for error reporting.</param>
        /// <returns><c>true</c> if no semantic errors have been found.</returns>
        public static bool Check(ProcessSymbol process, ComponentErrorHandler ceh)
        {
            // The flag in Item2 starts false, so outside a property any property operator found is
            // an error.
            var state = Pair.Create(ceh, false);

            // Order matters only for which error is reported: once a term is false, the later
            // terms are never evaluated.
            return
                Compute(process.Behaviour, state) &&
                process.Constants.All(c => c.Type.Expressions.All(e => Compute(e, state)) && (c.Value == null || Compute(c.Value, state))) &&
                process.Datatypes.All(ct => ct.Expressions.All(e => Compute(e, state))) &&
                process.Functions.All(f => f.Type.Expressions.All(e => Compute(e, state)) && f.Parameters.All(fp => fp.Type.Expressions.All(e => Compute(e, state))) && Compute(f.Body, state)) &&
                process.Variables.All(v => v.Type.Expressions.All(e => Compute(e, state))) &&
                process.InitialValues.WhereNotNull().All(iv => Compute(iv, state)) &&
                process.Properties.All(p => Compute(p, state)) &&
                process.ChildProcesses.All(subProcess => Check(subProcess, ceh));
        }

        private static bool Compute(Assignment element, Pair<ComponentErrorHandler, bool> state)
        {
            return Compute(element.Left, state) && Compute(element.Right, state);
        }

        private static bool Compute(Construct element, Pair<ComponentErrorHandler, bool> state)
        {
            // A construct is checked by visiting its child constructs first and then its own
            // expressions.
            return element.Children.All(c => Compute(c, state)) && element.ChildExpressions.All(e => Compute(e, state));
        }

        private static bool Compute(Expression element, Pair<ComponentErrorHandler, bool> state)
        {
            // When the flag is false and the operator is found, the error is reported at this
            // expression's location and its children are not visited, so the same operator is not
            // reported again further down.
            if (!state.Item2 && element.ContainsPropertyOperator())
            {
                return PropertyOperatorNotAllowedHere(element, state);
            }

            return element.Children.All(c => Compute(c, state));
        }

        private static bool Compute(Property element, Pair<ComponentErrorHandler, bool> state)
        {
            // Passes a new pair with the flag set to true, so nothing below a property's
            // expression reports the error.
            return Compute(element.Expression, Pair.Create(state.Item1, true));
        }

        private static bool PropertyOperatorNotAllowedHere(ISourceElement element, Pair<ComponentErrorHandler, bool> state)
        {
            state.Item1(string.Empty, "Property specification operators are only allowed in properties.", Severity.Error, element.Location);

            return false;
        }
    }
}
