/*
 * Computes, for each clock variable, an upper bound on the values it is compared against across a
 * set of expressions, by walking every expression tree and collecting each comparison in which a
 * clock appears on one side. The private nested computation keeps one shared state object for the
 * whole run. It repeats full passes over all elements until a pass changes nothing, because a
 * bound found for one clock can tighten or loosen the bound of another clock that is compared
 * against it. The caller gets back the state's dictionary, in which a null value marks a clock
 * without a constant bound.
 */
using System.Collections.Generic;

namespace Pelrifen.Expressions
{
    /// <summary>
    /// Provides extension methods to <see cref="IEnumerable{T}"/> related to the maximum clock value computation.
    /// </summary>
    public static class MaxClockComputationExtensions
    {
        /// <summary>
        /// Gets the maximum clock values of a network.
        /// </summary>
        /// <param name="elements">The elements to examine.</param>
        /// <param name="maxAssignedValues">Optional values of assigned, non-clock variables.</param>
        /// <returns>A mapping from clock variables to maximum clock values.</returns>
        public static Dictionary<VariableSymbol, Expression> GetMaximumClockValues(this IEnumerable<Expression> elements, Dictionary<VariableSymbol, Expression> maxAssignedValues)
        {
            // A null map of assigned values becomes an empty dictionary, so the computation can
            // read its Count and keys without null checks.
            return MaxClockComputation.GetMaximumClockValues(elements, maxAssignedValues ?? new Dictionary<VariableSymbol, Expression>());
        }

        /// <summary>
        /// Provides static methods for computing the maximum clock value.
        /// </summary>
        private sealed class MaxClockComputation
        {
            /// <summary>
            /// Visitor state.
            /// </summary>
            public class MaxClockComputationState
            {
                /// <summary>
                /// Flag indicating whether there is a change in the most recent iteration.
                /// </summary>
                public bool Changed;

                /// <summary>
                /// The maximum clock values.
                /// </summary>
                public Dictionary<VariableSymbol, Expression> MaxValues = new Dictionary<VariableSymbol, Expression>();

                /// <summary>
                /// The maximum assigned values.
                /// </summary>
                public Dictionary<VariableSymbol, Expression> MaxAssignedValues;
            }

            /// <summary>
            /// Initializes a new instance of the MaxClockComputation class.
            /// </summary>
            private MaxClockComputation()
            {
            }

            /// <summary>
            /// Iterates over all clock variable comparisons and modifies the maximum clock values accordingly.
            /// </summary>
            public static Dictionary<VariableSymbol, Expression> GetMaximumClockValues(IEnumerable<Expression> elements, Dictionary<VariableSymbol, Expression> maxAssignedValues)
            {
                MaxClockComputation vis = new MaxClockComputation();
                MaxClockComputationState state = new MaxClockComputationState();
                state.MaxAssignedValues = maxAssignedValues;
                // Fixed-point loop: for x < y with both clocks, y's bound depends on x's, so a
                // later pass is needed once x has a recorded maximum.
                do
                {
                    // The flag is reset before each pass, so only changes made in the current pass
                    // keep the loop running.
                    state.Changed = false;
                    foreach (Expression element in elements)
                    {
                        vis.Visit(element, state);
                    }
                } while (state.Changed);
                return state.MaxValues;
            }

            /// <summary>
            /// Visits an expression.
            /// </summary>
            /// <param name="element">The element.</param>
            /// <param name="state">The state.</param>
            private void Visit(Expression element, MaxClockComputationState state)
            {
                // Expressions that are not comparisons are only searched through their children
                // for nested comparisons.
                Comparison cmp = element as Comparison;
                if (cmp != null)
                {
                    this.Visit(cmp, state);
                }
                else
                {
                    foreach (Expression child in element.Children)
                    {
                        this.Visit(child, state);
                    }
                }
            }

            /// <summary>
            /// Visits an expression.
            /// </summary>
            /// <param name="element">The element.</param>
            /// <param name="state">The state.</param>
            private void Visit(Comparison element, MaxClockComputationState state)
            {
                Expression right = element.Right;
                Expression left = element.Left;
                // An integer cast around either side is stripped, so (int)x < 5 is treated like x
                // < 5.
                IntegerCast intcastRight = right as IntegerCast;
                if (intcastRight != null)
                {
                    right = intcastRight.Expression;
                }
                IntegerCast intcastLeft = left as IntegerCast;
                if (intcastLeft != null)
                {
                    left = intcastLeft.Expression;
                }

                VariableSymbol var;
                Expression value;
                // The right side is checked first: in x < y with two clocks, y becomes the bounded
                // variable and x the bounding value.
                VariableReference varRight = right as VariableReference;
                if (varRight != null && ClockType.Instance.Equals(varRight.Variable.Type))
                {
                    var = varRight.Variable;
                    value = left;
                }
                else
                {
                    VariableReference varLeft = left as VariableReference;
                    if (varLeft != null && ClockType.Instance.Equals(varLeft.Variable.Type))
                    {
                        var = varLeft.Variable;
                        value = right;
                    }
                    else
                    {
                        // Comparisons with no clock on either side can still nest clock
                        // comparisons, so their children are visited. A comparison with a clock
                        // side is not searched further.
                        foreach (Expression child in element.Children)
                        {
                            this.Visit(child, state);
                        }
                        return;
                    }
                }

                Expression val = value;
                // Substitution is skipped while nothing is known. Otherwise clocks are replaced by
                // their recorded maximum, and non-clock variables by their non-null assigned
                // maximum.
                if (state.MaxValues.Count != 0 || state.MaxAssignedValues.Count != 0)
                {
                    val = val.Replace((Expression sel) => {
                                                              VariableReference v = sel as VariableReference;
                                                              if (v != null && state.MaxValues.ContainsKey(v.Variable))
                                                              {
                                                                  return state.MaxValues[v.Variable];
                                                              }
                                                              if (v != null && !ClockType.Instance.Equals(v.Variable.Type) && state.MaxAssignedValues.ContainsKey(v.Variable) && state.MaxAssignedValues[v.Variable] != null)
                                                              {
                                                                  return state.MaxAssignedValues[v.Variable];
                                                              }
                                                              return sel;
                                                          });
                }
                // After this step, any clock that is still present had no recorded maximum, and
                // the bound falls back to zero for this pass.
                val = val.GetMaximumValueExpression();
                if (val.ExpressionClass.HasFlag(ExpressionClasses.ContainsClockVariable))
                {
                    val = new NumericValue(0, value.Location);
                }    
                // A bound that is not constant records null for the clock. Changed is raised only
                // when this is new information.
                if (val == null || val.IsConstant == false)
                {
                    if (state.MaxValues.ContainsKey(var) == false || state.MaxValues[var] != null)
                    {
                        state.Changed = true;
                    }
                    state.MaxValues[var] = null;
                }
                else
                {
                    // First sighting: the clock gets Max(0, val), so a negative constant still
                    // yields a bound no lower than zero.
                    if (state.MaxValues.ContainsKey(var) == false)
                    {
                        state.Changed = true;
                        state.MaxValues[var] = new FunctionCall(FunctionSymbol.Max, new Expression[] { new NumericValue(0, val.Location), val }, val.Location).Optimize();
                    }
                    else
                    {
                        // Once an entry is null it stays null, because only non-null entries are
                        // merged. A clock that was unbounded once remains unbounded for the rest
                        // of the run.
                        if (state.MaxValues[var] != null)
                        {
                            Expression tmp = new FunctionCall(FunctionSymbol.Max, new Expression[] { state.MaxValues[var], val }, state.MaxValues[var].Location.Merge(val.Location)).Optimize();
                            // The merged Max expression is compared with the stored one, and only
                            // a real difference triggers another pass. For example, a stored bound
                            // from x < 5 meeting x <= 7 yields Max of the old bound and 7.
                            if (state.MaxValues[var].Equals(tmp) == false)
                            {
                                state.Changed = true;
                            }
                            state.MaxValues[var] = tmp;
                        }
                    }
                }
            }
        }
    }
}
