/*
 * For each component and each literal, computes the fewest transition steps from every local state
 * to a state satisfying that literal, and stores them in the table that CompositionalValueFunction
 * compiles. Targets start at 0 and all other states at infinity. Repeated relaxation over the
 * component's transitions then reaches a fixed point. After compiling, Prepare evaluates the
 * initial state once so that GetValue can optionally report the remaining distance as progress
 * made from the initial value.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;
using System;

namespace Pelrifen.ModelChecking
{
    sealed class DistanceToTargetFunction<T> : CompositionalValueFunction<T> where T : struct, IState<T>
    {
        /// <summary>
        /// When true, GetValue returns how far a state has come from the initial distance instead
        /// of its own distance.
        /// </summary>
        readonly bool invertFromInitial;
        /// <summary>
        /// Raw (uninverted) value of the initial state, set near the end of Prepare.
        /// </summary>
        double initialValue;

        public DistanceToTargetFunction(SmallStateSet<T>[] componentStates, SmallStateSpace[] componentStateSpaces, ComponentisedExpression expression, bool invertFromInitial = false) : base(componentStates, componentStateSpaces, expression)
        {
            this.invertFromInitial = invertFromInitial;
        }

        /// <summary>
        /// Ends with MarkCompleted even if a step throws, thanks to the finally block.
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
                            // A local state is a target for literal l when the literal's Boolean
                            // expression holds there.
                            if (network.GetBooleanExpressionValue(ref componentStates[i][q], expression.LiteralIndices[l]))
                            {
                                finalStates[i][l][q] = true;
                                values[i][l][q] = 0.0;
                            }
                            else
                            {
                                // Infinity means no target reached yet. Since infinity + 1 is
                                // still infinity, states that cannot reach a target keep this
                                // value.
                                values[i][l][q] = double.PositiveInfinity;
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

                        bool changed;
                        // Bellman-Ford-style relaxation that repeats until a full sweep lowers
                        // nothing. Values only decrease and are bounded below by 0, so the loop
                        // ends. Sweep order only affects how many passes it takes.
                        do
                        {
                            changed = false;

                            for (int j = stateSpace.States.Length - 1; j >= 0; j--)
                            {
                                // Targets stay at 0, and non-target states without transitions
                                // keep infinity.
                                if (!finalStatesLocal[j] && stateSpace.States[j].TransitionCount != 0)
                                {
                                    for (int k = stateSpace.States[j].TransitionIndex; k < stateSpace.States[j].TransitionIndex + stateSpace.States[j].TransitionCount; k++)
                                    {
                                        for (int b = stateSpace.Transitions[k].BranchIndex; b < stateSpace.Transitions[k].BranchIndex + stateSpace.Transitions[k].BranchCount; b++)
                                        {
                                            // Every branch of every transition counts as one step,
                                            // and probabilities are ignored. Example: if some
                                            // branch leads to a target at 0, this state becomes 1,
                                            // and its predecessors become 2 on a later check.
                                            double value = valuesLocal[stateSpace.Branches[b].TargetStateIndex] + 1.0;

                                            if (value < valuesLocal[j])
                                            {
                                                valuesLocal[j] = value;
                                                changed = true;
                                            }
                                        }
                                    }
                                }
                            }
                        } while (changed);
                    }
                }

                operationState.Progress = 0.5f;
                operationState.Status = string.Format(statusFormat, "compiling");

                Compile(network, values);

                // Calculate the distance to the target set from the initial state.

                T initialState;
                // The compiled delegate needs a concrete state, so the network's initial state is
                // built here.
                network.GetInitialState(new ElectricRandom(), out initialState);
                // base.GetValue is used so the stored value is the raw distance. Calling the
                // override would apply inversion against an initialValue that is still 0.
                initialValue = base.GetValue(ref initialState);

                operationState.Progress = 1.0f;
            }
            finally
            {
                operationState.MarkCompleted();
            }
        }

        public override double GetValue(ref T state)
        {
            double value = base.GetValue(ref state);

            // Example: initialValue 5 and state distance 2 give 3. A state distance of 7 gives
            // max(-2, 0) = 0, so the result is clamped at zero.
            return invertFromInitial ? Math.Max(initialValue - value, 0.0) : value;
        }
    }
}
