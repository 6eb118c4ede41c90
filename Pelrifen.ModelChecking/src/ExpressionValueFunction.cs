using System;
using Pelrifen.Exploration;
using Pelrifen.Modularity;
using Pelrifen.StateSpace;

namespace Pelrifen.ModelChecking
{
	/// <summary>
	/// A value function that calculates the value of an expression (usually of real or integer type)
	/// at a given state.
	/// </summary>
	/// <typeparam name="T">The type of the state.</typeparam>
	internal sealed class ExpressionValueFunction<T> : ValueFunction<T>
		where T : struct, IState<T>
	{
		#region Instance variables

		private Network<T> network;
		private readonly int expressionIndex;

		#endregion

		#region Constructor

		/// <summary>
		/// Creates a new ExpressionValueFunction instance.
		/// </summary>
		/// <param name="expressionIndex">The index of the expression whose value should be evaluated.</param>
		public ExpressionValueFunction(int expressionIndex)
		{
			if (expressionIndex < 0)
				throw new ArgumentOutOfRangeException(nameof(expressionIndex));
			this.expressionIndex = expressionIndex;
		}

		#endregion

		#region Public members

		/// <summary>
		/// Only binds the network, and only once. There is nothing to precompute, so progress is
		/// completed at once.
		/// </summary>
		public override void Prepare(Network<T> network, string statusFormat, OperationState operationState, LocationErrorHandler leh)
		{
			if (network == null)
				throw new ArgumentNullException(nameof(network));
			if (this.network != null)
				throw new InvalidOperationException();
			this.network = network;

			operationState.Progress = 1f;
			operationState.MarkCompleted();
		}

		/// <summary>
		/// Requires Prepare first; before that network is null.
		/// </summary>
		public override double GetValue(ref T state)
		{
			return network.GetRealExpressionValue(ref state, expressionIndex);
		}

		#endregion
	}
}
