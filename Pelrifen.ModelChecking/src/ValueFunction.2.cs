/*
 * Abstract contract for giving states a real value. A subclass does its setup in Prepare, which
 * gets the network and reports through the operation state, and GetValue then maps a state to a
 * number.
 */
using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking
{
    abstract class ValueFunction<T> where T : struct, IState<T>
    {
        public abstract void Prepare(Network<T> network, string statusFormat, OperationState operationState, LocationErrorHandler leh);

        public abstract double GetValue(ref T state);
    }
}
