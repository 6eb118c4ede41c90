using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Pelrifen.Automaton;
using Pelrifen.Expressions;

namespace Pelrifen.Exploration.Compiled
{
    /// <summary>
    ///  Represents the state of some partial compilation.
    /// </summary>
    public class CompilationState
    {
        /// <summary>
        ///  The IL generator to generate IL into.
        /// </summary>
        public readonly ILGenerator ILGen;

        /// <summary>
        ///  The scope of the current partial compilation.
        /// </summary>
        public readonly Automaton.Automaton Scope;

        /// <summary>
        ///  The location where the current partial compilation is
        ///  generating its IL.
        /// </summary>
        public readonly Location Location;

        /// <summary>
        /// Generates IL to push the address of the "state" computational
        /// variable.
        /// </summary>
        public readonly Action<ILGenerator> PushStateVariableAddress;

        /// <summary>
        /// Generates IL to push the address of the "transient" computational
        /// variable.
        /// </summary>
        public readonly Action<ILGenerator> PushTransientVariableAddress;

        /// <summary>
        /// Generates IL to push the address of the random number generator
        /// variable.
        /// </summary>
        public readonly Action<ILGenerator> PushRandomNumberGeneratorAddress;

        /// <summary>
        ///  Maps function parameters to the corresponding argument index.
        /// </summary>
        public readonly Dictionary<VariableSymbol, short> FunctionParameters;

        /// <summary>
        /// Determines whether or not rational or floating-point arithmetic is to
        /// be used in compilation.
        /// </summary>
        public readonly bool UseRationalNumbers;

        /// <summary>
        /// Not readonly, because the LocalVariables getter creates it on first use when the
        /// constructor received null.
        /// </summary>
        private Dictionary<VariableSymbol, short> localVariables;

        /// <summary>
        ///  Instantiates a compilation state.
        /// </summary>
        /// <param name="ilgen">
        ///  The IL generator to use.
        /// </param>
        /// <param name="scope">
        ///  The current scope.
        /// </param>
        /// <param name="location">
        ///  The current location.
        /// </param>
        /// <param name="pushStateVariableAddress">
        /// Generate IL to push the address of the state variables.
        /// </param>
        /// <param name="pushTransientVariableAddress">
        /// Generate IL to push the address of the transient variables.
        /// </param>
        /// <param name="pushRandomNumberGeneratorAddress">
        /// Generate IL to push the address of the random number generator.
        /// </param>
        /// <param name="functionParameters">
        ///  The function parameters defined in the current scope.
        /// </param>
        /// <param name="localVariables">
        ///  The local variables defined in the current scope.
        /// </param>
        /// <param name="useRationalNumbers">
        /// Indicates whether or not rational numbers should be used.
        /// </param>
        public CompilationState(
            ILGenerator ilgen, Automaton.Automaton scope, Location location,
            Action<ILGenerator> pushStateVariableAddress,
            Action<ILGenerator> pushTransientVariableAddress,
            Action<ILGenerator> pushRandomNumberGeneratorAddress,
            Dictionary<VariableSymbol, short> functionParameters,
            Dictionary<VariableSymbol, short> localVariables,
            bool useRationalNumbers)
        {
            // Every field except the local map is readonly, so switching to another scope means
            // building a new state through WithScope.
            this.ILGen = ilgen;
            this.Scope = scope;
            this.Location = location;
            this.PushStateVariableAddress = pushStateVariableAddress;
            this.PushTransientVariableAddress = pushTransientVariableAddress;
            this.PushRandomNumberGeneratorAddress = pushRandomNumberGeneratorAddress;
            // Unlike the locals, a null parameter map stays null. Parameter and local indices are
            // stored as short, so they cannot exceed 32767.
            this.FunctionParameters = functionParameters;
            this.localVariables = localVariables;
            this.UseRationalNumbers = useRationalNumbers;
        }

        /// <summary>
        ///  Produces a new compilation state with the same state as the
        ///  current state, apart from a new scope.
        /// </summary>
        /// <param name="scope">
        ///  The new scope to be used in the state.
        /// </param>
        /// <returns>
        ///  A new compilation state with the new scope.
        /// </returns>
        public CompilationState WithScope(Automaton.Automaton scope)
        {
            // The new state shares the IL generator and both the parameter and local-variable
            // dictionaries, so locals added through either state are visible to both. If no local
            // dictionary exists yet, each state later creates its own and that sharing is lost.
            return new CompilationState(
                this.ILGen, scope, this.Location,
                this.PushStateVariableAddress,
                this.PushTransientVariableAddress,
                this.PushRandomNumberGeneratorAddress,
                this.FunctionParameters,
                this.localVariables,
                this.UseRationalNumbers
            );
        }

        /// <summary>
        ///  Gets the local variables in the current scope.
        /// </summary>
        /// <value>
        ///  The local variables in the current scope.
        /// </value>
        public Dictionary<VariableSymbol, short> LocalVariables
        {
            get
            {
                // A null map means no locals have been declared yet. The first read allocates an
                // empty one, and every later read returns that same instance.
                if (this.localVariables == null)
                    this.localVariables = new Dictionary<VariableSymbol, short>();
                return (this.localVariables);
            }
        }
    }
}
