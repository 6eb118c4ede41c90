using Pelrifen.Exploration;
using Pelrifen.Modularity;

namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// A function that assigns a value to each state.
	/// </summary>
	/// <typeparam name="T">The state space storage type used here.</typeparam>
	abstract class ValueFunction<T> where T : struct, IState<T>
	{

		/// <summary>
		/// Prepare must complete before GetValue, because the shown subclasses bind their data
		/// there.
		/// </summary>
		public abstract void Prepare(Network<T> network, string statusFormat, OperationState operationState, LocationErrorHandler leh);

		public abstract double GetValue(ref T state);

	}

}
