using System;
using System.Collections.Generic;
using Pelrifen.Expressions;
using Pelrifen.Automaton;
using Pelrifen.Exploration.Compiled;
using Pelrifen.Modularity;
using System.Collections;

namespace Pelrifen.Exploration
{
    /// <summary>
    /// Defines a static class that provides an extension method for <see cref="AutomataNetwork"/>
    /// that compiles the automata network.
    /// </summary>
    public static class NetworkCompilerHelper
    {
        /// <summary>
        /// Compiles an automata network.
        /// </summary>
        /// <param name="automataNetwork">The automata network to compile.</param>
        /// <param name="config">The exploration configuration used during compilation.</param>
        /// <param name="expressions">An array containing expressions to be compiled into the network.</param>
        /// <param name="timeConstraints">An array containing time constraints to be compiled into the network.</param>
        /// <param name="clockBounds">The clock bounds of the automata network.</param>
        /// <param name="automataProjections">Optional automata projections used when compiling the state type.</param>
        /// <param name="variableProjections">Optional variable projections used when compiling the state type.</param>
        /// <param name="operationState">The object used to report the progress of the compilation, and to cancel it.</param>
        /// <param name="extraStatusString">Extra text to be used in any progress reports; can be null.</param>
        /// <param name="makeAssemblySerializable">Specifies whether the compiled assembly can be serialized.</param>
        /// <returns>The compiled network.</returns>
        public static CompiledNetwork Compile(this AutomataNetwork automataNetwork,
            ExplorationConfiguration config,
            Expression[] expressions,
            Expression[] timeConstraints,
            Dictionary<VariableSymbol, Expression> clockBounds,
            ICollection<Pelrifen.Automaton.Automaton>[] automataProjections = null,
            ICollection<VariableSymbol>[] variableProjections = null,
            OperationState operationState = null, string extraStatusString = null, bool makeAssemblySerializable = false)
        {
            // extraStatusString is appended right after "Compiling model", so it needs its own
            // leading space: " (step 2)" gives "Compiling model (step 2)...".
            if (operationState != null)
                operationState.Status = "Compiling model" + (extraStatusString ?? string.Empty) + "...";

            try
            {
                CompiledAutomata compiledAutomata = new CompiledAutomata(makeAssemblySerializable);

                // Cancellation is checked only between the stages, not inside them.
                // ThrowIfCancellationRequested throws OperationCanceledException.
                if (operationState != null)
                    operationState.CancellationToken.ThrowIfCancellationRequested();

                NetworkCompilationState state = NetworkCompiler.CompileStateType(automataNetwork,
                    compiledAutomata, config, clockBounds, automataProjections, variableProjections);
                // A null state is reported as an ErrorException at the network's location.
                if (state == null)
                    throw new ErrorException(string.Empty, "Error compiling state type.", automataNetwork.Location);

                // Progress jumps to 0.3 after the state type and to 1.0 after the network, with no
                // finer steps.
                if (operationState != null)
                    operationState.Progress = 0.3f;

                if (operationState != null)
                    operationState.CancellationToken.ThrowIfCancellationRequested();

                CompiledNetwork network = NetworkCompiler.CompileNetwork(state, expressions, timeConstraints, true);

                if (operationState != null)
                    operationState.Progress = 1.0f;

                return network;
            }
            finally
            {
                // Runs on success, error and cancellation alike, so a given operation state is
                // always marked completed.
                if (operationState != null)
                    operationState.MarkCompleted();
            }
        }
    }
}
