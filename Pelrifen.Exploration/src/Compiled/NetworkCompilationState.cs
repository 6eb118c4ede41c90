using System;
using Pelrifen.Automaton;

namespace Pelrifen.Exploration.Compiled
{
	/// <summary>
	/// Stores information about a compiled network.
	/// </summary>
	public sealed class NetworkCompilationState
	{
		private readonly AutomataNetwork network;
		private readonly CompiledState compiledState;

		/// <summary>
		/// Construction is possible only within the assembly, and both arguments are required.
		/// StateType, TransientType and Configuration read through to compiledState on each access
		/// rather than holding copies.
		/// </summary>
		internal NetworkCompilationState(AutomataNetwork network, CompiledState compiledState)
		{
			if (network == null) throw new ArgumentNullException(nameof(network));
			if (compiledState == null) throw new ArgumentNullException(nameof(compiledState));

			this.network = network;
			this.compiledState = compiledState;
		}

		/// <summary>
		/// Gets the automata network model that was compiled.
		/// </summary>
		public AutomataNetwork Network => this.network;
		/// <summary>
		/// The compiled state itself stays internal; public callers see only the types and
		/// configuration derived from it.
		/// </summary>
		internal CompiledState CompiledState => this.compiledState;

		/// <summary>
		/// Gets the type of state that was constructed.
		/// </summary>
		public Type StateType => this.compiledState.CompiledStateType;

		/// <summary>
		/// Gets the type of transient state that was constructed.
		/// </summary>
		public Type TransientType => this.compiledState.CompiledTransientType;

		/// <summary>
		/// Gets the configuration used to construct the state.
		/// </summary>
		public ExplorationConfiguration Configuration => this.compiledState.Configuration;
	}
}
