/*
 * For each component and each literal, computes the maximum probability, over choices among
 * transitions, of eventually reaching a local state that satisfies the literal. It stores the
 * results in the table that CompositionalValueFunction compiles. Targets start at 1 and all other
 * states at 0. Value iteration then repeats sweeps until the largest relative change in one sweep
 * is at most 1e-8. After that, Compile builds the delegate that GetValue uses.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;

namespace Pelrifen.ModelChecking
{
    sealed class UpperProbabilityBoundFunction<T> : CompositionalValueFunction<T> where T : struct, IState<T>
    {
        public UpperProbabilityBoundFunction(SmallStateSet<T>[] componentStates, SmallStateSpace[] componentStateSpaces, ComponentisedExpression expression) : base(componentStates, componentStateSpaces, expression)
        {
        }

        /// <summary>
        /// The finally block ensures MarkCompleted runs even on failure.
        /// </summary>
        public override void Prepare(Network<T> network, string statusFormat, OperationState operationState, LocationErrorHandler leh)
        {
            operationState.Status = string.Format(statusFormat, "calculating");

            try
            {
                BitSet[][] finalStates = new BitSet[network.Components.Length][];
                double[][][] values = new double[network.Components.Length][][];

                int expressionCount = expression.LiteralOwners.Length;

                for (int i = 0; i < network.Components.Length; i++)
                {
                    finalStates[i] = new BitSet[expressionCount];
                    values[i] = new double[expressionCount][];

                    foreach (int l in GetComponentLiterals(i))
                    {
                        finalStates[i][l] = new BitSet(componentStates[i].Count);
                        values[i][l] = new double[componentStates[i].Count];

                        for (int q = 0; q < componentStates[i].Count; q++)
                        {
                            // Target states are fixed at probability 1, and every other state
                            // starts from 0 and can only be raised by the iteration.
                            if (network.GetBooleanExpressionValue(ref componentStates[i][q], expression.LiteralIndices[l]))
                            {
                                finalStates[i][l][q] = true;
                                values[i][l][q] = 1.0;
                            }
                            else
                            {
                                values[i][l][q] = 0.0;
                            }
                        }
                    }
                }

                for (int i = 0; i < network.Components.Length; i++)
                {
                    SmallStateSpace stateSpace = componentStateSpaces[i];

                    foreach (int l in GetComponentLiterals(i))
                    {
                        BitSet finalStatesLocal = finalStates[i][l];
                        double[] valuesLocal = values[i][l];

                        double error;
                        // Stops once a whole sweep changes no state by a relative amount above
                        // 1e-8.
                        do
                        {
                            error = 0.0;

                            for (int j = stateSpace.States.Length - 1; j >= 0; j--)
                            {
                                // Targets keep 1, and non-target states without transitions keep
                                // 0.
                                if (!finalStatesLocal[j] && stateSpace.States[j].TransitionCount != 0)
                                {
                                    double max = 0.0;

                                    for (int k = stateSpace.States[j].TransitionIndex; k < stateSpace.States[j].TransitionIndex + stateSpace.States[j].TransitionCount; k++)
                                    {
                                        // Expected value of one transition: the
                                        // probability-weighted sum of its branch targets' current
                                        // values.
                                        double sum = 0.0;

                                        for (int b = stateSpace.Transitions[k].BranchIndex; b < stateSpace.Transitions[k].BranchIndex + stateSpace.Transitions[k].BranchCount; b++)
                                        {
                                            sum += stateSpace.Branches[b].Probability * valuesLocal[stateSpace.Branches[b].TargetStateIndex];
                                        }
                                        // Keeps the best transition, so the result is the maximum
                                        // over choices.
                                        if (sum > max)
                                        {
                                            max = sum;
                                        }
                                    }

                                    // Relative change against the new value. Example: old 0.5 and
                                    // new 0.6 give 0.1 / 0.6 ≈ 0.167. When the new value is 0, the
                                    // absolute change is used to avoid dividing by zero.
                                    double ratio = Math.Abs(valuesLocal[j] - max);
                                    if (max != 0.0)
                                    {
                                        ratio /= max;
                                    }
                                    if (error < ratio)
                                    {
                                        error = ratio;
                                    }

                                    // Updates in place, so states visited later in the same sweep
                                    // already read this new value.
                                    valuesLocal[j] = max;
                                }
                            }
                        } while (error > 1.0E-8);
                    }
                }

                operationState.Progress = 0.5f;
                operationState.Status = string.Format(statusFormat, "compiling");

                Compile(network, values);

                operationState.Progress = 1.0f;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }
    }
}
