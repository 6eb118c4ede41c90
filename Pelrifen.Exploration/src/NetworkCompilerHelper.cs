using System;
using System.Collections.Generic;
using System.Threading;

using Pelrifen.Automaton;
using Pelrifen.Exploration.Compiled;
using Pelrifen.Modularity;
using Pelrifen.Serialization;

using Expression = Pelrifen.Expressions.Expression;
using VariableSymbol = Pelrifen.Expressions.VariableSymbol;

namespace Pelrifen.Exploration
{
	public static class NetworkCompilerHelper
	{
		/// <summary>
		/// Compiles the network <paramref name="automataNetwork"/> into executable code.
		/// </summary>
		/// <param name="automataNetwork">the network</param>
		/// <param name="config">the exploration configuration</param>
		/// <param name="expressions">the expressions to evaluate</param>
		/// <param name="timeConstraints">the corresponding timing constraints on the path</param>
		/// <param name="clockBounds">the upper bounds on the clocks</param>
		/// <param name="projections">the projections to compare for visited states</param>
		/// <param name="operationState">optional operation state for progress and cancellation</param>
		/// <param name="extraStatusString">optional text appended to the status</param>
		/// <returns>the compiled network</returns>
		public static CompiledNetwork Compile(this AutomataNetwork automataNetwork,
			ExplorationConfiguration config,
			Expression[] expressions,
			Expression[] timeConstraints,
			Dictionary<VariableSymbol, Expression> clockBounds,
			StateProjection[] projections,
			OperationState? operationState = null,
			string? extraStatusString = null)
		{
			// Callers that need neither clock bounds nor projections pass null.
			clockBounds ??= new Dictionary<VariableSymbol, Expression>();
			projections ??= Array.Empty<StateProjection>();
			if (operationState != null)
				operationState.Status = $"Compiling model{extraStatusString ?? string.Empty}...";
			try
			{
				CompiledAutomata automata = new CompiledAutomata();

				if (operationState != null)
					operationState.CancellationToken.ThrowIfCancellationRequested();

				NetworkCompilationState? stateTypeCompilerResult = NetworkCompiler.CompileStateType(
					automataNetwork,
					automata,
					config,
					clockBounds,
					projections);

				if (stateTypeCompilerResult == null)
					throw new ErrorException(string.Empty, "Error compiling state type.", automataNetwork.Location);

				if (operationState != null)
					operationState.Progress = 0.33f;

				if (operationState != null)
					operationState.CancellationToken.ThrowIfCancellationRequested();

				CompiledNetwork network = NetworkCompiler.CompileNetwork(stateTypeCompilerResult, expressions, timeConstraints);

				if (operationState != null)
					operationState.Progress = 1.00f;

				return network;
			}
			finally
			{
				operationState?.MarkCompleted();
			}
		}
	}
}
