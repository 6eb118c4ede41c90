/*
 * Computes, for every variable of a network, an expression bounding from above or below every
 * value it is ever given, or null when no bound is found. Global and per-automaton initial values,
 * location transient values and edge assignments all pass through HandleAssignment, which folds
 * each new bound into one dictionary with Max or Min. Variables of a BoundedType take their type's
 * bound instead, and clock, continuous and non-numeric variables are skipped there.
 */
using Pelrifen.Expressions;
using System.Linq;
using System.Collections.Generic;
using System;

namespace Pelrifen.Automaton
{
    public static class AssignedValueBounds
    {
        public static Dictionary<VariableSymbol, Expression> GetMaximumAssignedValues(this AutomataNetwork network, bool returnIntegers = false)
        {
            return GetAssignedValueBounds(network, true, returnIntegers);
        }

        public static Dictionary<VariableSymbol, Expression> GetMinimumAssignedValues(this AutomataNetwork network, bool returnIntegers = false)
        {
            return GetAssignedValueBounds(network, false, returnIntegers);
        }

        /// <summary>
        /// computeMax chooses Max and upper bounds or Min and lower bounds throughout;
        /// returnIntegers is applied only after every assignment has been folded in.
        /// </summary>
        private static Dictionary<VariableSymbol, Expression> GetAssignedValueBounds(AutomataNetwork network, bool computeMax, bool returnIntegers)
        {
            Dictionary<VariableSymbol, Expression> dictionary = new Dictionary<VariableSymbol, Expression>();

            CommentedExpression commentedExpression;
            var globalValues = network.GetGlobalInitialValues(out commentedExpression);
            foreach (var variable in network.GlobalVariables)
            {
                // A null initial value is arbitrary, so it leaves the variable unbounded unless its
                // declared type bounds it.
                if (globalValues[variable] == null && !(variable.Type is BoundedType))
                    dictionary.Add(variable, null);
                else
                    HandleAssignment(dictionary, variable, globalValues[variable], computeMax);
            }

            foreach (var automaton in network.AutomataComposition.Automata.Select(ar => ar.Automaton))
            {
                var localValues = automaton.GetInitialValues(out commentedExpression);

                foreach (var variable in automaton.Variables)
                {
                    if (localValues[variable] == null && !(variable.Type is BoundedType))
                        dictionary.Add(variable, null);
                    else
                        HandleAssignment(dictionary, variable, localValues[variable], computeMax);
                }

                foreach (var location in automaton.Locations)
                {
                    foreach (var transientValue in location.TransientValues)
                        HandleAssignment(dictionary, transientValue.Left, transientValue.Right, computeMax);

                    foreach (var edge in location.Edges)
                    {
                        foreach (var destination in edge.Destinations)
                        {
                            foreach (var assignment in destination.Assignments)
                                HandleAssignment(dictionary, assignment.Left, assignment.Right, computeMax);
                        }
                    }
                }
            }

            if (returnIntegers)
            {
                // Loops over a copy of the keys so entries can be reassigned during the loop; Ceil
                // wraps the minimum as well as the maximum, and null entries stay null.
                foreach (var variable in new List<VariableSymbol>(dictionary.Keys))
                {
                    if (dictionary[variable] != null)
                        dictionary[variable] = new FunctionCall(FunctionSymbol.Ceil, new Expression[] { dictionary[variable] }, dictionary[variable].Location).Optimize();
                }
            }

            return dictionary;
        }

        private static void HandleAssignment(Dictionary<VariableSymbol, Expression> dict, LValue lhs, Expression rhs, bool computeMax)
        {
            // Only plain variable targets are tracked; an assignment to any other LValue
            // contributes nothing.
            if (!(lhs is VariableReference varRef)) return;
            HandleAssignment(dict, varRef.Variable, rhs, computeMax);
        }

        private static void HandleAssignment(Dictionary<VariableSymbol, Expression> dict, VariableSymbol variable, Expression? expression, bool computeMax)
        {
            if (!variable.Type.IsNumeric || ClockType.Instance.Equals(variable.Type) || ContinuousType.Instance.Equals(variable.Type))
                return;

            // A missing expression falls back to the type's default initial value, which matters
            // only for unbounded types because bounded ones return below before using it.
            if (expression == null)
                expression = variable.Type.GetDefaultInitialValue(variable.Location);

            if (variable.Type is BoundedType boundedType)
            {
                // The type bound is stored once; later assignments to the variable never change
                // it.
                if (!dict.ContainsKey(variable))
                    dict.Add(variable, (computeMax ? boundedType.UpperBound : boundedType.LowerBound).Optimize());

                return;
            }

            var boundOfExpr = computeMax ? expression.GetMaximumValue() : expression.GetMinimumValue();
            // An expression with no computable bound makes the variable unbounded, and because the
            // Max or Min step below runs only on a non-null entry, a null entry stays null for all
            // later assignments.
            if (boundOfExpr == null)
            {
                dict[variable] = null;
                return;
            }

            // Example for the maximum: an initial value 0 stores 0; a later assignment of 5 stores
            // Max(5, 0) passed through Optimize.
            if (!dict.ContainsKey(variable))
                dict.Add(variable, boundOfExpr);
            else if (dict[variable] != null)
                dict[variable] = new FunctionCall(computeMax ? FunctionSymbol.Max : FunctionSymbol.Min, new Expression[] { boundOfExpr, dict[variable] }, expression.Location).Optimize();
        }
    }
}
