/*
 * Values each state by evaluating one real-valued expression of the network. Prepare only records
 * the network, with nothing to precompute, and marks the operation done at once. GetValue forwards
 * to the network with the stored expression index.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using System;

namespace Pelrifen.ModelChecking
{
    sealed class ExpressionValueFunction<T> : ValueFunction<T> where T : struct, IState<T>
    {
        /// <summary>
        /// Null until Prepare. It also serves as the guard against a second Prepare.
        /// </summary>
        Network<T> network;

        readonly int expressionIndex; // index of a real-valued expression

        public ExpressionValueFunction(int expressionIndex)
        {
            if (expressionIndex < 0)
            {
                throw new ArgumentOutOfRangeException("expressionIndex");
            }

            this.expressionIndex = expressionIndex;
        }

        public override void Prepare(Network<T> network, string statusFormat, OperationState operationState, LocationErrorHandler leh)
        {
            if (network == null)
            {
                throw new ArgumentNullException("network");
            }
            // Prepare may run only once per instance.
            if (this.network != null)
            {
                // This usually happens because Prepare has been called multiple times.
                throw new InvalidOperationException();
            }


            this.network = network;

            operationState.Progress = 1.0f; // we are done
            operationState.MarkCompleted();
        }

        public override double GetValue(ref T state)
        {
            // Requires Prepare first, since network is null before it.
            return network.GetRealExpressionValue(ref state, expressionIndex);
        }
    }
}
